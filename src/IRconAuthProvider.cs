/*
 * Declares a password check that also receives the caller's network endpoint.
 */
using System.Net;

namespace RCONPlugin {
	public interface IRconAuthProvider {
		bool Validate(string password, IPEndPoint source);
	}
}
