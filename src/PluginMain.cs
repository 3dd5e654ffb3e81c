/*
 * When the settings enable it, runs a Source RCON server alongside the application. The server
 * broadcasts console output to RCON clients and writes the commands it receives into the console.
 * Logins to that server are checked against the host's own authentication, which expects an
 * instance id and a token joined by a colon and requires the Connect permission declared in
 * WebMethods.
 */
using GSMyAdmin.Authentication;
using Http;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;

namespace RCONPlugin {
    public class PluginMain : AMPPlugin {
        private readonly PluginSettings settings;
        /// <summary>
        /// Stays null when passthrough is disabled; only the constructor and the handlers it
        /// registers use it.
        /// </summary>
        private readonly SourceRconServer server;

        [DisplayName("RCON Shared Plugin")]
        public class WebMethods : WebMethodsBase {
            /// <summary>
            /// Declares the RCONPassthruPermissions.Connect requirement on an empty method;
            /// Validate checks the same permission for RCON logins.
            /// </summary>
            [RequiresPermissions(RCONPassthruPermissions.Connect), JSONMethod]
            [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0051:Remove unused private members", Justification = "ModuleWebMethods_FieldsAndMethodsAreUsedViaReflection")]
            public static void Dummy() {
            }

            public enum RCONPassthruPermissions {
                Connect
            }
        }

        public PluginMain(IAuthenticationProvider auth, IConfigSerializer config, IApplicationWrapper app, ILogger log) { 
            // Settings are read once here, so changes take effect only after a restart, matching
            // RestartRequired on EnableRCONPassthrough.
            settings = config.Load<PluginSettings>();

            if (settings.Server.EnableRCONPassthrough) {
                server = new SourceRconServer {
                    IPBinding = IPAddress.Parse(settings.Server.ServerIPBinding),
                    Port = settings.Server.ServerPort,
                    EnableRCONS = settings.Server.UseRCONSecureExtension,
                    RCONSCertificatePath = settings.Server.RCONSCertificatePath,
                    RCONSCertificatePassword = settings.Server.RCONSCertificatePassword,
                    RequireSecureConnection = settings.Server.RequireSecureConnection,
                    AuthProvider = new AMPRCONAuthProvider(auth, log),
                    ConformantMode = settings.Server.RCONConformantMode
                };

                log.Info($"Starting Source RCON Passthru server at {server.IPBinding}:{server.Port}");
                server.Start();

                // Output forwarding is wired only when the application exposes a readable console.
                // Each output line becomes a Response_Value packet with ID 0, sent through
                // Broadcast.
                if (app is IHasReadableConsole readableConsole) {
                    readableConsole.ConsoleOutputReceived += (s, e) => {
                        server.Broadcast(new SourceRconPacket {
                            ID = 0,
                            Type = SourceRconPacket.PacketType.Response_Value,
                            Body = e.Data.Contents
                        });
                    };
                }

                // Without a writable console, commands arriving over RCON are not forwarded
                // anywhere.
                if (app is IHasWriteableConsole writableConsole) {
                    server.CommandExecuted += (s, e) => {
                        log.Activity($"Ran RCON command {e.Packet.Body}");
                        writableConsole.WriteLine(e.Packet.Body);
                    };
                }
            }
        }

        /// <summary>
        /// The plugin host receives its web API object through this out parameter.
        /// </summary>
        public override void Init(out WebMethodsBase APIMethods) {
            APIMethods = new WebMethods();
        }

        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(settings);

        public class AMPRCONAuthProvider : IRconAuthProvider {
            private readonly IAuthenticationProvider _auth;
            private readonly ILogger _log;

            internal AMPRCONAuthProvider(IAuthenticationProvider auth, ILogger log) {
                _auth = auth;
                _log = log;
            }

            /// <summary>
            /// Split with a count of 2 cuts only at the first colon, so "abc:x:y" gives instance
            /// "abc" and token "x:y". A password with no colon is rejected outright.
            /// </summary>
            public bool Validate(string password, IPEndPoint source) {
                string[] splitPassword = password.Split(new char[] { ':' }, 2);

                if (splitPassword.Length != 2) {
                    return false;
                }

                string instanceId = splitPassword[0];
                string token = splitPassword[1];
                // The source endpoint is wrapped in an RCONRequest so the HTTP-oriented
                // authenticator can see the caller's address.
                AuthenticationResponse authResponse = _auth.Authenticate(new RCONRequest(source, "RCON Client"), instanceId, null, token, false).UnwrapTask();

                // Both a successful result and an explicit true from the permission check are
                // required; any other permission state fails.
                if (authResponse.Result == AuthenticationResult.Success && _auth.CalculatePermissionState(PluginMain.WebMethods.RCONPassthruPermissions.Connect, authResponse.Permissions) == true) {
                    _log.Info($"RCON Authentication Attempt success for {instanceId} from {source}");
                    // Sets the logger context to the authenticated instance id.
                    _log.SetContext(instanceId);
                    return true;
                }

                _log.Info($"Failed RCON Authentication Attempt from {source} ({authResponse})");
                return false;
            }

            /// <summary>
            /// Adapts an RCON caller to IHttpRequest. Only RemoteEndPoint and the two headers carry
            /// caller data; every other member returns a constant.
            /// </summary>
            internal class RCONRequest : IHttpRequest {
                public IPEndPoint RemoteEndPoint { get; private set; }
                public bool IsSecureConnection => true;
                public Http.Method Method => Http.Method.Get;
                public Uri Url => null;
                public string Path => "";
                public string Query => "";
                public IReadOnlyDictionary<string, string> Headers { get; }
                public IReadOnlyDictionary<string, string> PathVariables { get; } = new Dictionary<string, string>();
                public string ContentType => "";
                public Stream Body => Stream.Null;

                public RCONRequest(IPEndPoint remoteEndPoint, string UserAgent) {
                    RemoteEndPoint = remoteEndPoint;
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("User-Agent", UserAgent);
                    // X-Forwarded-For carries only the address, without the port.
                    headers.Add("X-Forwarded-For", remoteEndPoint.Address.ToString());
                    Headers = headers;
                }
            }
        }
    }
}
