/*
 * Stands in for another control panel instance's web API and console stream, over plain HTTP.
 * POST /API/Core/Login with the right username and password opens a session; a WebSocket at
 * /stream/<sessionID> of an open session takes Core.SendConsoleMessage calls, and POST
 * /API/Core/SendConsoleMessage with that SESSIONID does the same. Each message is pushed back to
 * the session's streams as a console entry holding its text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace GameServers
{
	public class PanelServer : HttpServer
	{
		private readonly string username;
		private readonly string password;
		private readonly ConcurrentDictionary<string, ConcurrentBag<WebSocket>> sessions = new ConcurrentDictionary<string, ConcurrentBag<WebSocket>>();

		public PanelServer(int port, string username, string password) : base(port)
		{
			this.username = username;
			this.password = password;
		}

		protected override async Task Handle(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			ConcurrentBag<WebSocket> streams;
			if (context.Request.IsWebSocketRequest && path.StartsWith("/stream/") && sessions.TryGetValue(path.Substring(8), out streams))
			{
				WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
				streams.Add(socket);
				await ReceiveTexts(socket, text =>
				{
					JObject call = JObject.Parse(text);
					if ((string)call["module"] == "Core" && (string)call["method"] == "SendConsoleMessage")
					{
						Push(streams, (string)call["parameters"]?["message"]);
					}
				});
				return;
			}
			JObject body = context.Request.HttpMethod == "POST" ? JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync()) : new JObject();
			if (path == "/API/Core/Login")
			{
				bool success = (string)body["username"] == username && (string)body["password"] == password;
				string sessionID = success ? Guid.NewGuid().ToString() : null;
				if (success)
				{
					sessions[sessionID] = new ConcurrentBag<WebSocket>();
				}
				Console.WriteLine($"Panel login of {body["username"]}: {(success ? "success" : "failed")}");
				Respond(context, new JObject { ["success"] = success, ["sessionID"] = sessionID });
			}
			else if (path == "/API/Core/SendConsoleMessage" && sessions.TryGetValue((string)body["SESSIONID"] ?? "", out streams))
			{
				Push(streams, (string)body["message"]);
				Respond(context, new JObject());
			}
			else
			{
				Refuse(context);
			}
		}

		private static void Push(ConcurrentBag<WebSocket> streams, string message)
		{
			Console.WriteLine($"Panel console message: {message}");
			string entry = new JObject
			{
				["Source"] = "GSMyAdmin",
				["Message"] = "ConsoleEntry",
				["Parameters"] = new JObject { ["Contents"] = message }
			}.ToString(Formatting.None);
			streams.Where(s => s.State == WebSocketState.Open).ToList().ForEach(s => SendText(s, entry));
		}
	}
}
