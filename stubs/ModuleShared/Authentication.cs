/*
 * Stands in for the control panel SDK's sign-in surface: the authentication provider that the panel
 * hands to a plugin, its response, and the HTTP request that a sign-in is made for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Http;

namespace GSMyAdmin.Authentication
{
	public enum AuthenticationResult
	{
		Success,
		Failure
	}

	public class AuthenticationResponse
	{
		public AuthenticationResult Result { get; set; }
		public IEnumerable<string> Permissions { get; set; } = Array.Empty<string>();
	}

	public interface IAuthenticationProvider
	{
		Task<AuthenticationResponse> Authenticate(IHttpRequest request, string username, string password, string token, bool rememberMe);
		bool? CalculatePermissionState(Enum permission, IEnumerable<string> permissions);
	}
}

namespace Http
{
	public enum Method
	{
		Get
	}

	public interface IHttpRequest
	{
		IPEndPoint RemoteEndPoint { get; }
		bool IsSecureConnection { get; }
		Method Method { get; }
		Uri Url { get; }
		string Path { get; }
		string Query { get; }
		IReadOnlyDictionary<string, string> Headers { get; }
		IReadOnlyDictionary<string, string> PathVariables { get; }
		string ContentType { get; }
		Stream Body { get; }
	}
}
