/*
 * Sends JSON POST requests to a remote web API and returns each parsed JSON reply. The outer class
 * holds the base address and session token and does the HTTP work. The nested API_Core turns named
 * calls into an anonymous parameter object for it. The caller sets LoginToken from a Login reply
 * so that later requests carry that session.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading.Tasks;
#pragma warning disable IDE1006 // Naming Styles

namespace RCONPlugin
{
    /// <summary>
    /// AMP Web API client for communicating with game servers
    /// </summary>
    public class AMPAPI
    {
        public AMPAPI(Uri RemoteUri)
        {
            BaseURI = RemoteUri;

            Core = new(this);
        }

        public Uri BaseURI { get; private set; }
        public string? LoginToken { get; set; }

        public API_Core Core { get; private set; }

        private async Task<JObject> GetResponseDynamic(string Module, string Method, object Parameters)
        {
            var path = new Uri(BaseURI, $"API/{Module}/{Method}");

            using var client = new WebClient
            {
                Proxy = null
            };

            client.Headers.Add("Accept", "application/json");
            client.Headers.Add("User-Agent", "BRIVIVIA/AMPAPI");

            var data = JObject.FromObject(Parameters);
            // Every request body carries the token as SESSIONID, and it stays null until a login
            // reply has been stored.
            data.Add("SESSIONID", LoginToken);
            var response = await client.UploadStringTaskAsync(path, "POST", data.ToString());
            // The cast expects the reply to be a JSON object.
            return (JObject)JsonConvert.DeserializeObject(response)!;
        }

        public class API_Core
        {
            private readonly AMPAPI remote;
            internal API_Core(AMPAPI remote)
            {
                this.remote = remote;
            }

            public async Task<JToken> Login(string username, string password, string token, bool rememberMe)
            {
                return await remote.GetResponseDynamic("Core", "Login", new { username, password, token, rememberMe });
            }

            public async Task<JToken> SendConsoleMessage(string message)
            {
                return await remote.GetResponseDynamic("Core", "SendConsoleMessage", new { message });
            }
        }
    }
}
