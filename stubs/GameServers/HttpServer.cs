/*
 * Shared part of the HTTP and WebSocket stand-ins: an HttpListener on 127.0.0.1 and the given port
 * that hands each request to the server, and the text messages of a WebSocket.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameServers
{
	public abstract class HttpServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();

		protected HttpServer(int port)
		{
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Task.Run(Accept);
		}

		private async Task Accept()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException)
				{
					return;
				}
				_ = Task.Run(() => Handle(context));
			}
		}

		protected abstract Task Handle(HttpListenerContext context);

		protected static void Refuse(HttpListenerContext context)
		{
			Console.WriteLine($"Refused {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} from {context.Request.RemoteEndPoint}");
			context.Response.StatusCode = 401;
			context.Response.Close();
		}

		protected static void Respond(HttpListenerContext context, JObject body)
		{
			context.Response.ContentType = "application/json";
			context.Response.Close(Encoding.UTF8.GetBytes(body.ToString()), false);
		}

		/// <summary>
		/// Hands each text message of the socket to the handler until the socket closes.
		/// </summary>
		protected static async Task ReceiveTexts(WebSocket socket, Action<string> handler)
		{
			var buffer = new byte[65536];
			while (socket.State == WebSocketState.Open)
			{
				WebSocketReceiveResult result;
				try
				{
					result = await socket.ReceiveAsync(buffer, CancellationToken.None);
				}
				catch (WebSocketException)
				{
					return;
				}
				if (result.MessageType == WebSocketMessageType.Close)
				{
					await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
					return;
				}
				handler(Encoding.UTF8.GetString(buffer, 0, result.Count));
			}
		}

		protected static void SendText(WebSocket socket, string text)
		{
			// A WebSocket takes one send at a time.
			lock (socket)
			{
				socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
