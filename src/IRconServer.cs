using System;
using System.Net;
using static RCONPlugin.SourceRconServer;

namespace RCONPlugin {
	/// <summary> Defines the required member signature of an RCON server instance </summary>
	public interface IRconServer {
		/// <summary> Custom authentication provider that takes precedence </summary>
		IRconAuthProvider AuthProvider { get; set; }
		IPAddress IPBinding { get; set; }
		// Password to set on startup
		string Password { get; set; }
		int Port { get; set; }
		event EventHandler<SessionEventArgs> AuthenticationFailure;
		event EventHandler<SessionEventArgs> AuthenticationSuccess;
		event EventHandler<CommandExecEventArgs> CommandExecuted;
		event EventHandler<SourceRconPacket> DataReceived;
		event EventHandler<SourceRconPacket> RConDataReceived;
		void Start();
		void Stop();
	}
}
