/*
 * Stands in for a game server's Web RCON: a WebSocket at ws://127.0.0.1:<port>/<password>. Another
 * path is refused. Each JSON packet {Message, Identifier, Name} is answered with {Message: its
 * text, Identifier: the same, Type: "Generic"}.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace GameServers
{
	public class WebRconServer : HttpServer
	{
		private readonly string password;

		public WebRconServer(int port, string password) : base(port)
		{
			this.password = password;
		}

		protected override async Task Handle(HttpListenerContext context)
		{
			if (!context.Request.IsWebSocketRequest || Uri.UnescapeDataString(context.Request.Url.AbsolutePath) != "/" + password)
			{
				Refuse(context);
				return;
			}
			WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
			await ReceiveTexts(socket, text =>
			{
				JObject packet = JObject.Parse(text);
				Console.WriteLine($"Web RCON command {packet["Identifier"]}: {packet["Message"]}");
				SendText(socket, new JObject
				{
					["Message"] = packet["Message"],
					["Identifier"] = packet["Identifier"],
					["Type"] = "Generic"
				}.ToString(Formatting.None));
			});
		}
	}
}
