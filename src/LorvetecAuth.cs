/*
 * Prepares a channel for RTMP publishing and signs in to servers that demand a challenge login.
 * GetRtmp adjusts the codec string and stream name. For matching URLs, newer media libraries get
 * the username and password through the RTMP config. Otherwise up to three probe connections run
 * through startBwTest, which starts a host bandwidth test and pumps events until OnRtmpCmdRecv
 * signals the shared ManualResetEventSlim. OnRtmpCmdRecv reads the server's rejection text and
 * sets the flags and nonce that pick the next step; the last step adds an MD5 response to the URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;
using System.Web;
using System.Xml.Linq;
using System.Threading;
using System.Security.Cryptography;

namespace Lorvetec
{
    /// <summary>
    /// Fields are per-instance state shared between GetRtmp, the probe steps and the host callback,
    /// so one GetRtmp call should run at a time.
    /// </summary>
    class LorvetecAuth : StreamAuth
    {
        IAddinHost host;
        /// <summary>
        /// Created fresh for each probe in startBwTest, set by OnRtmpCmdRecv, and null between
        /// probes.
        /// </summary>
        ManualResetEventSlim llmre;
        /// <summary>
        /// Reread on every pass of the wait loop; stopBwTest clears it so "stopbwtest" is sent at
        /// most once per start.
        /// </summary>
        volatile bool llIsBwtStarted;
        /// <summary>
        /// Args of the current GetRtmp call; the callback may set Cancel on them.
        /// </summary>
        StartStreamArgs llStreamArgs;

        string llShortname;
        string llSubaccount;
        bool llDoSecondAuth;
        /// <summary>
        /// Everything after "&amp;nonce=" in the rejection description, used as-is in llThirdAuth.
        /// </summary>
        string llNonce;
        bool llDoThirdAuth;

        public LorvetecAuth(IAddinHost Host)
        {
            host = Host;
        }

        public override bool CheckRtmp()
        {
            return true;
        }

        public override Dictionary<string, string> GetChannels()
        {
            Dictionary<string, string> channels = base.GetChannels();

            if (Channel != null)
            {
                // Dictionary.Add throws if the base list already holds this username.
                channels.Add(Channel.Username, Channel.RtmpUrl);
            }

            return channels;
        }

        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            bool baseSuccess = base.GetRtmp(streamArgs);
            var channel = streamArgs.Channel;

            try
            {
                // Prepends the key-interval option ahead of any existing commands.
                channel.CodecCommands = "&ex:keyint:100&" + channel.CodecCommands;
                // Example: StreamName "live_%v" with MaxBitrate "2500k" becomes "live_2500". A
                // null field throws, which is logged and ignored so the base result still stands.
                streamArgs.StreamName = channel.StreamName
                    = channel.StreamName.Replace("%v",
                        channel.MaxBitrate.Replace("k", ""));
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, "ignored exception");
                Utils.WriteToDebugView(String.Format("ignored exception: {0}", ex), arg2: "devdebug");
            }

            // Extra sign-in runs only if the base lookup succeeded and the URL contains the
            // matched substring.
            if (baseSuccess && channel.RtmpUrl.Contains("dacast"))
            {
                llStreamArgs = streamArgs;
                var mediaversion = new Version(host.GetProperty("medialibversion"));
                // Either version threshold selects passing credentials in the RTMP config instead
                // of the probe handshake.
                bool useMediaInputAuth = mediaversion >= new Version("2.0.2116.1203") || mediaversion >= new Version("2.0.2104.1202");

                // rtmp connection with username and password
                if (useMediaInputAuth)
                {
                    var currentip = ":" + Utils.CurrentIP + ":";
                    var streamingusername = "encoder" + currentip + channel.Username;
                    var uriBuilder = new UriBuilder(channel.RtmpUrl.Replace(streamingusername, ""));
                    var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);

                    channel.PreferredRtmpUrl = Utils.GetUrlString(uriBuilder, queryString, true);
                    channel.SetRtmpConfig("rtmp_auth", "none");
                    channel.SetRtmpConfig("rtmp_user", channel.Username);
                    channel.SetRtmpConfig("rtmp_pwd", channel.Password);
                    channel.SetRtmpConfig("rtmp_args", "inline");
                }
                else
                {
                    // Each step runs one probe; the flags it reads afterwards were set by
                    // OnRtmpCmdRecv during that probe.
                    llStartAuth();
                    if (llDoSecondAuth)
                        llSecondAuth();
                    if (llDoThirdAuth)
                    {
                        llThirdAuth(llNonce);
                        // Cancel is set by the callback when the server rejects with an
                        // unrecognised description.
                        if (!llStreamArgs.Cancel)
                        {
                            channel.PreferredRtmpUrl = llStreamArgs.Channel.PreferredRtmpUrl;
                            channel.SetRtmpConfig("rtmp_auth", "none");
                            channel.SetRtmpConfig("rtmp_args", "inline");
                        }
                    }
                }
            }

            // Returns the base result whatever the sign-in outcome; failure reaches the caller
            // only through streamArgs.Cancel.
            return baseSuccess;
        }

        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            Dictionary<string, string> channels = base.GetChannels();

            if (!String.IsNullOrEmpty(Channel.StreamName))
            {
                channels.Add(Channel.StreamName, Channel.RtmpUrl); // in case stream key is specified
            }

            rtmpUrl = Channel.RtmpUrl;
            streamName = Channel.StreamName;

            return true;
        }

        public override Dictionary<string, string> GetRtmpTargets()
        {
            return base.GetRtmpTargets(); // target name, host
        }

        private void llStartAuth()
        {
            var channel = llStreamArgs.Channel;
            var rtmpUrl = channel.RtmpUrl;
            var shortnameStart = rtmpUrl.IndexOf("/", rtmpUrl.IndexOf("://") + 4);
            var qs = rtmpUrl.IndexOf("?", shortnameStart + 1);
            var subaccount = -1;
            llShortname = rtmpUrl.Substring(shortnameStart + 1,
                ((qs > -1 ? qs : rtmpUrl.Length) - shortnameStart - 1));
            // subaccount stays -1, so the subaccount name is "_definst_".
            llSubaccount = subaccount > -1 ? rtmpUrl.Substring(subaccount + 1) : "_definst_";
            var uriBuilder = new UriBuilder(rtmpUrl);
            // Appends "/_definst_" to the path, or "_definst_" without a slash when the URL ends
            // in "?"; e.g. path "/abc" becomes "/abc/_definst_" and the query is then dropped.
            uriBuilder.Path += subaccount == -1 ? qs == rtmpUrl.Length - 1 ? llSubaccount : "/" + llSubaccount : "";
            uriBuilder.Query = "";
            channel.PreferredRtmpUrl = uriBuilder.ToString();
            startBwTest(llStreamArgs);
        }

        private void llSecondAuth()
        {
            var channel = llStreamArgs.Channel;
            // Second probe names the user so the server can answer with a nonce.
            channel.PreferredRtmpUrl += "?authmod=llnw&user=" + channel.Username;
            startBwTest(llStreamArgs);
        }

        private void llThirdAuth(string nonce)
        {
            var cnonceBytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(cnonceBytes);
            // Four random bytes give an eight-digit hex client nonce; the count nc is fixed at
            // "00000001".
            var cnonce = BitConverter.ToUInt32(cnonceBytes, 0).ToString("x8");
            var nc = (1).ToString("x8");
            var channel = llStreamArgs.Channel;
            // First hash input is "user:live:password"; second is
            // "publish:/<shortname>/<subaccount>", built from llStartAuth's values.
            var ha1segment = channel.Username + ":live:" + channel.Password;
            var ha2segment = "publish:/" + llShortname + "/" + llSubaccount;

            using (var md5 = new MD5CryptoServiceProvider())
            {
                // Lowercase hex MD5 of the UTF-8 bytes, 32 characters.
                Func<string, string> getHash = (s) => BitConverter.
                    ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();

                // response = MD5(MD5(first):nonce:nc:cnonce:auth:MD5(second)).
                var response = getHash(getHash(ha1segment) + ":" + nonce + ":" + nc + ":" + cnonce + ":"
                                        + "auth" + ":" + getHash(ha2segment));

                // Uses "&" because llSecondAuth already opened the query with "?authmod=".
                channel.PreferredRtmpUrl += "&nonce=" + nonce
                                            + "&nc=" + nc
                                            + "&cnonce=" + cnonce
                                            + "&response=" + response;
            }

            startBwTest(llStreamArgs);
        }

        private void startBwTest(StartStreamArgs streamArgs)
        {
            // Disposes an event left by an earlier probe before making a new one.
            if (llmre != null)
                llmre.Dispose();

            try
            {
                llmre = new ManualResetEventSlim(false);
                // The host reports whether the test started and passes each RTMP command to
                // OnRtmpCmdRecv as an XML string.
                llIsBwtStarted = (bool)host.CallFunction2("startbwtest", streamArgs, new Action<string>(OnRtmpCmdRecv));

                // wait for the rtmp result to come in
                do { } while (!llmre.Wait(200) && !Utility.DoEvents() && llIsBwtStarted);

                // Always stops the test, whichever way the wait ended.
                stopBwTest();
            }
            finally
            {
                llmre.Dispose();
                llmre = null;
            }
        }

        private void stopBwTest()
        {
            if (llIsBwtStarted)
            {
                host.CallFunction2("stopbwtest");
                llIsBwtStarted = false;
            }
        }

        /// <summary>
        /// Acts only on value elements with type=3 and a code; any other message leaves the wait
        /// running.
        /// </summary>
        private void OnRtmpCmdRecv(string cmd)
        {
            XElement node;
            XAttribute attribute;

            if (XDocument.Parse(cmd).TryGetRtmpCmdNode(out node, "type=3"))
            {
            if (node.TryGetRtmpCmdValue(out attribute, "name=code"))
            {
                    var val = attribute.Value;

                if (val == "NetConnection.Connect.Rejected")
                {
                    if (node.TryGetRtmpCmdValue(out attribute, "name=description"))
                    {
                        var s = attribute.Value;

                        // A 403 without "authmod" sets nothing and does not signal, so the wait
                        // continues until the test stops.
                        if (s.Contains("code=403 need auth"))
                        {
                                if (s.Contains("authmod"))
                                {
                                    llDoSecondAuth = true;
                                    llmre.Set();
                                    return;
                                }
                        }
                        else if (s.Contains("?reason=needauth"))
                        {
                                if (s.Contains("&nonce="))
                                {
                                    // The 7 skips the length of "&nonce=", so "...&nonce=XYZ"
                                    // yields "XYZ".
                                    llNonce = s.Substring(s.IndexOf("&nonce=") + 7);
                                    llDoThirdAuth = true;
                                    llmre.Set();
                                    return;
                                }
                        }
                        else
                        {
                                // unknown case, stop streaming
                            llStreamArgs.Cancel = true;
                            llmre.Set();
                                return;
                            }
                        }
                    }
                    else if (val == "NetConnection.Connect.Success")
                    {
                        // Success only ends the wait; no flag is set, so GetRtmp moves on.
                        llmre.Set();
            }
        }
            }
        }
    }

    static class Extensions
    {
        /// <summary>
        /// Returns true whenever a node matches, even if it has no "value" attribute, in which case
        /// attribute is null.
        /// </summary>
        public static bool TryGetRtmpCmdValue(this XContainer root, out XAttribute attribute, params string[] attFilters)
        {
        attribute = null;

            XElement node;
            bool success = root.TryGetRtmpCmdNode(out node, attFilters); 

            if (success)
                attribute = node.Attribute("value");

            return success;
        }

        public static bool TryGetRtmpCmdNode(this XContainer root, out XElement node, params string[] attFilters)
        {
            node = null;
            var nodes = root.Descendants();

            if (nodes == null)
                return false;

            // With no filters the first descendant of any name is returned.
            if (attFilters.Length == 0)
            {
                node = nodes.FirstOrDefault();
            }
            else
            {
                try
                {
                    // invoke function to TryCatch in-query exceptions
                    node = nodes.LastOrDefault((e) => // last element takes precedence
                    {
                        var result = e.Name.LocalName.Equals("value", StringComparison.InvariantCultureIgnoreCase);

                        if (result) // if true, loop att filters
                        {
                            foreach (var attFilter in attFilters)
                            {
                                var filterParts = attFilter.Split(new[] { '=' }, 2);
                                result = e.Attribute(filterParts[0]).Value.Equals(filterParts[1], StringComparison.InvariantCultureIgnoreCase);

                                if  (!result) // break if condition check fails
                                    break;
                            }
                        }

                        return result;
                    });
                }
                catch
                {
                    return false;
                }
            }

            return node != null;
        }
    }
}
