/*
 * Declares the persisted settings for the RCON passthrough server in a single section, which
 * PluginMain reads once when it is constructed. Fields marked with WebSetting carry their setting
 * labels and descriptions. ProvisionSetting gives the binding and port their provisioning
 * defaults.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using ModuleShared;

namespace RCONPlugin {

    internal class PluginSettings: SettingStore {
        /// <summary>
        /// Initialized inline so a new settings object always has a section to hold values.
        /// </summary>
        public ServerSettings Server = new ServerSettings();

        public enum ServerProtocolTypes {
            /// <summary>
            /// SourceRcon is the only protocol listed.
            /// </summary>
            [EnumDisplayName("Source RCON", "", "")]
            SourceRcon
        }

        [Description("System Settings")]
        [SettingsGroupName("Console Passthru:terminal")]
        public class ServerSettings : SettingSectionStore {
            [WebSetting("Passthru Protocol", "The RCON protocol to be emulated", false, "", "", "", false, "", "", "", null, 10)]
            public ServerProtocolTypes ServerProtocol;

            [WebSetting("Console Passthrough", "Allow remote users to connect via RCON to AMP directly. You must use a `service login` token to login instead of your regular RCON password. AMP must be restarted for this setting change to take effect.", false, "", "", "", false, "", "", "", null, 10)]
            [RestartRequired()]
            public bool EnableRCONPassthrough = false;

            /// <summary>
            /// Passed to SourceRconServer as EnableRCONS; like the next two flags, it has no
            /// WebSetting attribute.
            /// </summary>
            public bool UseRCONSecureExtension = false;

            public bool RequireSecureConnection = false;

            public bool RCONConformantMode = false;

            [WebSetting("Passthru IP Binding", "Which IP address should be used for the passthru Server", false, "", "IPAddress", "", false, "", "", "", null, 10)]
            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource), raw: false, unordered: false)]
            [ProvisionSetting("Passthru IP Binding", "IPAddress", "0.0.0.0")]
            public string ServerIPBinding = "0.0.0.0";

            [WebSetting("Passthru Port", "Which Port should be used for the Passthru Server", false, "", "TCPPort", "", false, "", "TCP", "", null, 10)]
            [ProvisionSetting("Passthru Port", "TCPPort", "7777")]
            public int ServerPort = 7777;

            /// <summary>
            /// Passed unchanged to the server as the RCONS certificate path, together with the
            /// password below.
            /// </summary>
            public string RCONSCertificatePath = "";

            //Suppress "This file contains the string 'Password', which appears to be a hard-coded password."
            #pragma warning disable S2068
            public string RCONSCertificatePassword = "";

        }
    }
}
