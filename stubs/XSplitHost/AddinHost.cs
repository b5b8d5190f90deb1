// Stand-in for the XSplit Broadcaster host, which can't be had here: a console program that loads the
// add-in as the host does, hands it a channel built from its command line, and prints what it answers.
using System;
using System.Linq;
using System.Reflection;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;

namespace XSplitHost
{
    public class AddinHost : IAddinHost
    {
        readonly string mediaLibVersion;

        public AddinHost(string mediaLibVersion)
        {
            this.mediaLibVersion = mediaLibVersion;
        }

        public string GetProperty(string name)
        {
            return name == "medialibversion" ? mediaLibVersion : null;
        }

        // the bandwidth test has no ingest server to connect to yet
        public object CallFunction2(string name, params object[] args)
        {
            return null;
        }

        public StreamAuth LoadAddin()
        {
            var type = Assembly.Load("Lorvetec").GetTypes().Single(t => t.IsSubclassOf(typeof(StreamAuth)));
            return (StreamAuth)Activator.CreateInstance(type, this);
        }

        // <rtmp url> <username> <password> <stream name> <media library version> [max bitrate]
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
            var addin = new AddinHost(args[4]).LoadAddin();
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
