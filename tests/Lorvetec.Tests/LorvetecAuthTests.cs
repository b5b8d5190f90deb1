using System.Text.RegularExpressions;
using SplitMediaLabs.StreamingSdk;
using Xunit;
using XSplitHost;

namespace Lorvetec.Tests
{
    public class LorvetecAuthTests
    {
        const string Url = "rtmp://live.example.com/app";
        const string LimelightUrl = "rtmp://dacastmmd.fc.llnwd.net/dacastmmd";

        // the add-in as the host loads it, holding alice's channel; the ingest server knows alice by ingestPassword
        static StreamAuth Load(string rtmpUrl, string mediaLibVersion = "2.0.2116.1203", string maxBitrate = "2500k", string ingestPassword = "secret")
        {
            // The ingest server checks against ingestPassword while the add-in only sees
            // Channel.Password "secret", so passing another ingestPassword makes the two sides
            // hash different passwords.
            var addin = new AddinHost(mediaLibVersion, new LimelightIngest("alice", ingestPassword)).LoadAddin();
            // StreamName carries the "%v" placeholder that stream start fills from MaxBitrate, and
            // CodecCommands is the value stream start is seen to prefix.
            addin.Channel = new Channel
            {
                RtmpUrl = rtmpUrl,
                Username = "alice",
                Password = "secret",
                StreamName = "cam_%v",
                MaxBitrate = maxBitrate,
                CodecCommands = "preset=veryfast"
            };
            return addin;
        }

        static StartStreamArgs Start(StreamAuth addin)
        {
            // The args share addin.Channel, so edits the add-in makes through either one show in
            // the later asserts on both.
            var streamArgs = new StartStreamArgs { Channel = addin.Channel, StreamName = addin.Channel.StreamName };
            Assert.True(addin.GetRtmp(streamArgs));
            return streamArgs;
        }

        [Fact]
        public void ListsTheChannelAndItsTarget()
        {
            var addin = Load(Url);

            Assert.True(addin.CheckRtmp());
            Assert.Equal(Url, addin.GetChannels()["alice"]);
            // The target is keyed by username and holds only the host part of RtmpUrl.
            Assert.Equal("live.example.com", addin.GetRtmpTargets()["alice"]);
        }

        [Fact]
        public void GivesRtmpUrlAndStreamName()
        {
            string rtmpUrl, streamName;

            Assert.True(Load(Url).GetRtmp(out rtmpUrl, out streamName));
            Assert.Equal(Url, rtmpUrl);
            Assert.Equal("cam_%v", streamName);
        }

        [Fact]
        public void StreamStartSetsKeyintAndBitrate()
        {
            var addin = Load(Url);
            var streamArgs = Start(addin);

            Assert.False(streamArgs.Cancel);
            // Stream start puts "&ex:keyint:100&" ahead of the existing "preset=veryfast", and
            // turns "cam_%v" into "cam_2500" from "2500k", writing the name to both the args and
            // the channel. A plain URL leaves RtmpConfig empty.
            Assert.Equal("&ex:keyint:100&preset=veryfast", addin.Channel.CodecCommands);
            Assert.Equal("cam_2500", streamArgs.StreamName);
            Assert.Equal("cam_2500", addin.Channel.StreamName);
            Assert.Empty(addin.Channel.RtmpConfig);
        }

        [Fact]
        public void StreamStartWithoutMaxBitrateGoesOn()
        {
            var addin = Load(Url, maxBitrate: null);
            var streamArgs = Start(addin);

            Assert.Equal("&ex:keyint:100&preset=veryfast", addin.Channel.CodecCommands);
            // With no max bitrate the placeholder stays, but keyint is still added and GetRtmp
            // still answers true.
            Assert.Equal("cam_%v", streamArgs.StreamName);
        }

        [Fact]
        public void DaCastLogsInThroughTheMediaLibrary()
        {
            // The "encoder:<IPv4>:alice" part is built from Utils.CurrentIP so it names the
            // machine running the test.
            var addin = Load("rtmp://publish.dacast.com/live?encoder:" + Utils.CurrentIP + ":alice&token=abc");
            Start(addin);

            // The encoder part is taken out of the preferred URL while the token stays; the
            // credentials move into RtmpConfig instead.
            Assert.Equal("rtmp://publish.dacast.com/live?token=abc", addin.Channel.PreferredRtmpUrl);
            Assert.Equal("none", addin.Channel.RtmpConfig["rtmp_auth"]);
            Assert.Equal("alice", addin.Channel.RtmpConfig["rtmp_user"]);
            Assert.Equal("secret", addin.Channel.RtmpConfig["rtmp_pwd"]);
            Assert.Equal("inline", addin.Channel.RtmpConfig["rtmp_args"]);
        }

        [Fact]
        public void DaCastLogsInWithTheLimelightChallenge()
        {
            var addin = Load(LimelightUrl, "2.0.2000.1");
            var streamArgs = Start(addin);

            Assert.False(streamArgs.Cancel);
            // The add-in appends "/_definst_" and the llnw query: the server's nonce, nc fixed at
            // 00000001, an 8-hex-digit cnonce and a 32-hex-digit MD5 response. Cancel being false
            // means the server accepted that response.
            Assert.Matches("^" + Regex.Escape(LimelightUrl + "/_definst_?authmod=llnw&user=alice&nonce=")
                + "[0-9a-f]+&nc=00000001&cnonce=[0-9a-f]{8}&response=[0-9a-f]{32}$", addin.Channel.PreferredRtmpUrl);
            Assert.Equal("none", addin.Channel.RtmpConfig["rtmp_auth"]);
            Assert.Equal("inline", addin.Channel.RtmpConfig["rtmp_args"]);
        }

        [Fact]
        public void RefusedLimelightLoginCancelsTheStart()
        {
            // Here the server rejects the response. GetRtmp still answers true, so the refusal
            // shows only through Cancel.
            Assert.True(Start(Load(LimelightUrl, "2.0.2000.1", ingestPassword: "wrong")).Cancel);
        }
    }
}
