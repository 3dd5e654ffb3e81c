using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin {
	/// <summary> Defines the required member signature of an RCON client instance </summary>
	public interface IRconClient {
		/// <summary> Connects to the specified RCON server </summary>
		/// <param name="hostname"> Server to connect to </param>
		/// <param name="port"> Port to connect to </param>
		/// <param name="password"> Password to attempt login with </param>
		/// <param name="startupCancelToken"> Cancellation token used to cancel the process </param>
		Task Connect(IPAddress hostname, int port, string password, CancellationToken startupCancelToken, string username = "");
		/// <summary> Whether the client is currently connected to the remote host and is not null </summary>
		/// <remarks> This is used as an external monitoring system, it does not indicate that the client is fully functional </remarks>
		bool Connected { get; }
		/// <summary> Whether initial startup has been completed without throwing an exception </summary>
		/// <remarks> Used in conjunction with <see cref="Connected"/> to determine if the client is fully functional </remarks>
		bool StartupCheck { get; }
		/// <summary> Disconnects the client from the remote host </summary>
		void Disconnect();
		/// <summary> Returns the authentication success status </summary>
		Task<bool> Login();
		/// <summary> Triggered when a RCON packet is received from the remote host </summary>
		event EventHandler<IRconPacket> RConDataReceived;
		/// <summary> Triggered when the RCON client disconnects from the host </summary>
		event EventHandler<EventArgs> RConDisconnected;
		/// <summary> Sends a message packet containing the command </summary>
		/// <param name="Message"> The command to send </param>
		Task SendMessage(string Message);
	}
}
