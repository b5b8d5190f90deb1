// Stand-in for SplitMediaLabs.StreamingSdk, part of XSplit's add-in SDK, which ships with the host
// and is served by no registry: only the members that the Lorvetec add-in calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace SplitMediaLabs.StreamingSdk
{
    public abstract class StreamAuth
    {
        public Channel Channel { get; set; }

        public abstract bool CheckRtmp();

        public abstract bool GetRtmp(out string rtmpUrl, out string streamName);

        public virtual Dictionary<string, string> GetChannels()
        {
            return new Dictionary<string, string>();
        }

        public virtual bool GetRtmp(StartStreamArgs streamArgs)
        {
            return !String.IsNullOrEmpty(streamArgs.Channel.RtmpUrl);
        }

        public virtual Dictionary<string, string> GetRtmpTargets()
        {
            return new Dictionary<string, string> { { Channel.Username, new Uri(Channel.RtmpUrl).Host } };
        }
    }

    public class StartStreamArgs
    {
        public Channel Channel { get; set; }
        public string StreamName { get; set; }
        public bool Cancel { get; set; }
    }

    public class Channel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string RtmpUrl { get; set; }
        public string PreferredRtmpUrl { get; set; }
        public string StreamName { get; set; }
        public string MaxBitrate { get; set; }
        public string CodecCommands { get; set; }
        public Dictionary<string, string> RtmpConfig { get; } = new Dictionary<string, string>();

        public void SetRtmpConfig(string key, string value)
        {
            RtmpConfig[key] = value;
        }
    }

    public static class Utils
    {
        public static string CurrentIP
        {
            get
            {
                return Dns.GetHostAddresses(Dns.GetHostName())
                    .First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            }
        }

        public static void LogException(Exception ex, string message)
        {
            Console.Error.WriteLine("{0}: {1}", message, ex.Message);
        }

        public static void WriteToDebugView(string message, string arg2)
        {
            Console.Error.WriteLine("[{0}] {1}", arg2, message);
        }

        // the builder's URL with the query written back; skipEmpty leaves out parameters left empty
        public static string GetUrlString(UriBuilder uriBuilder, NameValueCollection query, bool skipEmpty)
        {
            var kept = HttpUtility.ParseQueryString("");
            foreach (string key in query)
            {
                if (!skipEmpty || !String.IsNullOrEmpty(query[key]))
                    kept.Add(key, query[key]);
            }

            uriBuilder.Query = kept.ToString();
            return uriBuilder.ToString();
        }
    }
}
