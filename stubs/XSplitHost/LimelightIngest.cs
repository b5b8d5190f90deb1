// Stand-in for Limelight's RTMP ingest server, which can't be had here: its "llnw" publish check,
// run in process for one account, answering each connect URL with a code and a description.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace XSplitHost
{
    public class LimelightIngest
    {
        const string Reject = "[ AccessManager.Reject ] : [ authmod=llnw ] : ?reason=";

        readonly string username;
        readonly string password;
        string nonce;

        public LimelightIngest(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        // answers { code, description }
        public string[] Connect(string url)
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            string description;

            if (query["authmod"] != "llnw")
                description = "[ AccessManager.Reject ] : [ code=403 need auth; authmod=llnw ] : ";
            else if (query["user"] != username)
                description = Reject + "nosuchuser";
            else if (query["response"] == null)
            {
                nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
                description = Reject + "needauth&user=" + username + "&nonce=" + nonce;
            }
            else if (query["nonce"] == nonce && query["response"] == Md5(Md5(username + ":live:" + password) + ":" + nonce
                         + ":" + query["nc"] + ":" + query["cnonce"] + ":auth:" + Md5("publish:" + uri.AbsolutePath)))
                description = "";
            else
                description = Reject + "authfailed";

            var code = description == "" ? "NetConnection.Connect.Success" : "NetConnection.Connect.Rejected";
            Console.WriteLine("Connect: {0} -> {1}", url, code);
            return new[] { code, description };
        }

        static string Md5(string s)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
        }
    }
}
