/*
 * Defines the plain data used by the authentication code. It holds the event arguments passed to
 * registered handlers, the control block holding a response code, an IP and port pair, and a bound
 * user record.
 */
using System;

namespace DravoTix
{
	public class AuthEventArgs : EventArgs
	{
		public string 		id;
		public AuthErrorCode code;
		public string 		sid;

		public AuthEventArgs(string _id, AuthErrorCode _code)
		{
			this.id = _id;
			this.code = _code;
			// When no sid is supplied, sid defaults to empty rather than null.
			this.sid = "";
		}

		public AuthEventArgs(string _id, AuthErrorCode _code, string _sid)
		{
			this.id = _id;
			this.code = _code;
			this.sid = _sid;
		}
	}

	// codedef
	public struct AuthMsgContronl
	{
		public int code;
		
		public AuthMsgContronl(int code)
		{
			this.code = code;
		}
	}

	// for ip transport
	public struct Address
	{
		public string ip;
		public int	port;

		public Address(string s_ip, int i_port)
		{
			ip = s_ip;
			port = i_port;
		}
	}

	public class User
	{
		public string id;
		public UserType type;
		public string pin;
		
		/// <summary>
		/// A default user has no id or pin and type ILLEGAL, so IsServer and IsClient both return
		/// false.
		/// </summary>
		public User()
		{
			this.id = null;
			this.type = UserType.ILLEGAL;
			this.pin = null;
		}
		
		public User(string _id, UserType _type, string _pin)
		{
			this.id = _id;
			this.type = _type;
			this.pin = _pin;
		}
		
		public bool IsServer()
		{
			return ( type == UserType.SERVER );
		}
		
		public bool IsClient()
		{
			return ( type == UserType.CLIENT );
		}
	}
}
