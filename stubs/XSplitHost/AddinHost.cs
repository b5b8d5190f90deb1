// Stand-in for the XSplit Broadcaster host, which can't be had here: a console program that loads the
// add-in as the host does, hands it a channel built from its command line, and prints what it answers.
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;

namespace XSplitHost
{
    public class AddinHost : IAddinHost
    {
        readonly string mediaLibVersion;
        readonly LimelightIngest ingest;

        public AddinHost(string mediaLibVersion, LimelightIngest ingest)
        {
            this.mediaLibVersion = mediaLibVersion;
            this.ingest = ingest;
        }

        public string GetProperty(string name)
        {
            return name == "medialibversion" ? mediaLibVersion : null;
        }

        // "startbwtest" connects to the ingest server and hands the callback its answer as an RTMP
        // command; "stopbwtest" ends the test, which nothing outlives here
        public object CallFunction2(string name, params object[] args)
        {
            if (name != "startbwtest")
                return null;

            var streamArgs = (StartStreamArgs)args[0];
            var answer = ingest.Connect(streamArgs.Channel.PreferredRtmpUrl);
            var cmd = new XElement("rtmpcmd",
                new XElement("value", new XAttribute("type", 3),
                    RtmpString("code", answer[0]),
                    RtmpString("description", answer[1])));
            ((Action<string>)args[1])(cmd.ToString());
            return true;
        }

        static XElement RtmpString(string name, string value)
        {
            return new XElement("value", new XAttribute("type", 2), new XAttribute("name", name), new XAttribute("value", value));
        }

        public StreamAuth LoadAddin()
        {
            var type = Assembly.Load("Lorvetec").GetTypes().Single(t => t.IsSubclassOf(typeof(StreamAuth)));
            return (StreamAuth)Activator.CreateInstance(type, this);
        }

        // <rtmp url> <username> <password> <stream name> <media library version> [max bitrate] [ingest password]
        public static void Main(string[] args)
        {
            var channel = new Channel
            {
                RtmpUrl = args[0],
                Username = args[1],
                Password = args[2],
                StreamName = args[3],
                MaxBitrate = args.Length > 5 ? args[5] : null
            };
            var ingest = new LimelightIngest(channel.Username, args.Length > 6 ? args[6] : channel.Password);
            var addin = new AddinHost(args[4], ingest).LoadAddin();
            addin.Channel = channel;

            Console.WriteLine("CheckRtmp: {0}", addin.CheckRtmp());
            foreach (var pair in addin.GetChannels())
                Console.WriteLine("GetChannels: {0} -> {1}", pair.Key, pair.Value);
            foreach (var pair in addin.GetRtmpTargets())
                Console.WriteLine("GetRtmpTargets: {0} -> {1}", pair.Key, pair.Value);

            string rtmpUrl, streamName;
            addin.GetRtmp(out rtmpUrl, out streamName);
            Console.WriteLine("RtmpUrl: {0}", rtmpUrl);
            Console.WriteLine("StreamName: {0}", streamName);

            var streamArgs = new StartStreamArgs { Channel = channel, StreamName = channel.StreamName };
            Console.WriteLine("GetRtmp: {0}", addin.GetRtmp(streamArgs));
            Console.WriteLine("Cancel: {0}", streamArgs.Cancel);
            Console.WriteLine("StreamName: {0}", streamArgs.StreamName);
            Console.WriteLine("CodecCommands: {0}", channel.CodecCommands);
            Console.WriteLine("PreferredRtmpUrl: {0}", channel.PreferredRtmpUrl);
            foreach (var pair in channel.RtmpConfig)
                Console.WriteLine("{0}: {1}", pair.Key, pair.Value);
        }
    }
}
