/*
 * The control panel's parts that the example hands to PluginMain, and no more: a config serializer
 * that reads a JSON settings file, a sign-in stand-in that accepts one instance id and token, and
 * the application as a child process whose standard output is its console.
 */
using GSMyAdmin.Authentication;
using Http;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Example
{
	public class JsonConfigSerializer : IConfigSerializer
	{
		private readonly string path;

		public JsonConfigSerializer(string path)
		{
			this.path = path;
		}

		public T Load<T>()
		{
			return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
		}
	}

	/// <summary>
	/// Sign-in stand-in: only the instance id and token that it was given succeed, and they are
	/// granted the Connect permission.
	/// </summary>
	public class TokenAuthProvider : IAuthenticationProvider
	{
		private readonly string instanceId;
		private readonly string token;

		public TokenAuthProvider(string instanceId, string token)
		{
			this.instanceId = instanceId;
			this.token = token;
		}

		public Task<AuthenticationResponse> Authenticate(IHttpRequest request, string username, string password, string token, bool rememberMe)
		{
			bool success = username == instanceId && token == this.token;
			return Task.FromResult(new AuthenticationResponse
			{
				Result = success ? AuthenticationResult.Success : AuthenticationResult.Failure,
				Permissions = success ? new[] { "Connect" } : Array.Empty<string>()
			});
		}

		public bool? CalculatePermissionState(Enum permission, IEnumerable<string> permissions)
		{
			return permissions.Contains(permission.ToString());
		}
	}

	public class ProcessApplication : IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IDisposable
	{
		private readonly Process process;

		public event EventHandler<ConsoleOutputEventArgs> ConsoleOutputReceived;

		public ProcessApplication(string command, IEnumerable<string> arguments)
		{
			var start = new ProcessStartInfo(command)
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			arguments.ForEach(start.ArgumentList.Add);
			process = Process.Start(start);
			process.OutputDataReceived += (s, e) =>
			{
				if (e.Data != null)
				{
					ConsoleOutputReceived.InvokeSafe(this, new ConsoleOutputEventArgs(new ConsoleEntry { Contents = e.Data }));
				}
			};
			process.BeginOutputReadLine();
		}

		public int ExitCode => process.ExitCode;

		public void WriteLine(string line)
		{
			process.StandardInput.WriteLine(line);
		}

		public void WaitForExit()
		{
			process.WaitForExit();
		}

		public void Dispose()
		{
			if (!process.HasExited)
			{
				process.Kill();
			}
			process.Dispose();
		}
	}
}
