/*
 * Builds protocol messages and sends them. AuthProtocolTool makes requests from a session profile,
 * with this host as from and the peer as to. It makes responses from an incoming request by
 * swapping that request's to and from, then fills in the rand, the signature or both from
 * AuthEngine. AuthTransport turns each message into a flat JSON object tagged with FUNCTION_AUTH
 * and hands it to the network layer for the user found at the destination IP.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DravoTix
{	
	class AuthProtocolTool {
		public const int PROTOCOL_VERSION        = 1; // protocol v1

		public static void PrintMessge(string prefix, AuthMessage request)
		{
			FenbeRia.Logger.Instance.Info("---------------------------------------------------");
			FenbeRia.Logger.Instance.Info(prefix + " received:");
			
			string fmt = "  [header] version:{0},to:{1},from:{2},request:{3},sid:{4}";
			string str = String.Format(fmt, request.header.verion, request.header.to, request.header.from, (RequestType)request.header.request, request.header.sid);
			FenbeRia.Logger.Instance.Info (str);

			fmt = "  [control] code:{0}";
			str = String.Format (fmt, (AuthErrorCode)request.control.code);
			FenbeRia.Logger.Instance.Info (str);

			fmt = "  [data] rand:{0},signature:{1}";
			str = String.Format(fmt, request.data.rand, request.data.signature);
			FenbeRia.Logger.Instance.Info (str);
			
			FenbeRia.Logger.Instance.Info("---------------------------------------------------");
		}

		/// <summary>
		/// True only when both rand and signature are null or empty, which marks the opening
		/// message of a handshake. A message carrying either one is treated as part of an existing
		/// exchange.
		/// </summary>
		public static bool IsNewSessionStart(AuthMessage request)
		{
			if ( request.data.rand == null || request.data.rand == "" )
			{
				if ( request.data.signature == null || request.data.signature == "" )
				{
					return true;
				}
			}
			return false;
		}

		private static AuthMsgHeader CreateHeader(string to, string from, RequestType request, string sid)
		{
			AuthMsgHeader header = new AuthMsgHeader();

			header.to = to;
			header.from = from;
			header.verion = PROTOCOL_VERSION;
			header.request = (int)request;
			header.sid = sid;

			return header;
		}

		/// <summary>
		/// Keeps the version, request and sid of the incoming header and swaps only the peers, so a
		/// reply stays in the requester's session.
		/// </summary>
		private static AuthMsgHeader CreateHeaderExchangePeer(AuthMsgHeader header)
		{
			AuthMsgHeader swapped;

			swapped = header;
			swapped.to = header.from;
			swapped.from = header.to;

			return swapped;
		}

		/// <summary>
		/// Carries only the code; the data part is filled in by the callers that need it.
		/// </summary>
		private static AuthMessage CreateResponseMessage(AuthErrorCode code, AuthMessage request)
		{
			AuthMessage message = new AuthMessage();
						
			message.header = CreateHeaderExchangePeer(request.header);

			message.control = new AuthMsgContronl ((int)code);

			return message;
		}

		/// <summary>
		/// Every request carries control code 0.
		/// </summary>
		private static AuthMessage CreateRequestMessage(SessionProfile profile, RequestType request)
		{	
			AuthMessage message = new AuthMessage();
			
			message.header = CreateHeader(profile.remote.id, profile.local.id, request, profile.sid);
			
			message.control = new AuthMsgContronl (0);

			return message;
		}

		public static void RequestBind(SessionProfile profile)
		{
			AuthMessage message = CreateRequestMessage(profile, RequestType.BIND);
			
			AuthTransport.SendMessage(profile.remote.addr, message);
		}
		
		public static void RequestValidate(SessionProfile profile)
		{
			AuthMessage message = CreateRequestMessage(profile, RequestType.CERTIFICATION);

			AuthTransport.SendMessage(profile.remote.addr, message);
		}

		/// <summary>
		/// Reply that gives the peer this side's rand as its challenge, with no signature.
		/// </summary>
		public static void ResponseToClientWithRand(SessionProfile profile, AuthErrorCode code, AuthMessage request)
		{
			AuthMessage message = CreateResponseMessage(code, request);
			message.data.rand = profile.local.rand;
			AuthTransport.SendMessage(profile.remote.addr, message);
		}
		
		/// <summary>
		/// Reply that proves knowledge of the pin by signing with the current rands.
		/// </summary>
		public static void ResponseToClient(SessionProfile profile, AuthErrorCode code, AuthMessage request)
		{
			AuthMessage message = CreateResponseMessage(code, request);
			message.data.signature = AuthEngine.Instance.GenSignature(profile);
			
			AuthTransport.SendMessage(profile.remote.addr, message);
		}
		
		/// <summary>
		/// Sends to an explicit address because no session profile exists, as happens when server
		/// session creation fails.
		/// </summary>
		public static void Response(Address dest, AuthErrorCode code, AuthMessage request)
		{
			AuthMessage message = CreateResponseMessage(code, request);
			
			AuthTransport.SendMessage(dest, message);
		}
		
		public static bool Validate(SessionProfile profile, AuthMessage request)
		{
			return AuthEngine.Instance.Verify (profile, request.data);
		}

		/// <summary>
		/// Carries both this side's rand and its signature in one message.
		/// </summary>
		public static void ResponseToServer(SessionProfile profile, AuthMessage request)
		{
			AuthMessage message;
			
			message = new AuthMessage();
			message.header = CreateHeaderExchangePeer(request.header);
			message.control = new AuthMsgContronl(0);
			message.data = AuthEngine.Instance.CreateCertificationData(profile);
			
			AuthTransport.SendMessage(profile.remote.addr, message);
		}
	}
	
	class AuthTransport
	{
		public const string FUNCTION = "function";
		public const int FUNCTION_AUTH = 13002;
		
		public static bool SendMessage(Address dest, AuthMessage message)
		{
			return SendMessageByFsp(dest, message);
		}
		
		/// <summary>
		/// Any exception from the user lookup or the send is logged and turned into false. None of
		/// the shown callers check the return value.
		/// </summary>
		public static bool SendMessageByFsp(Address dest, AuthMessage message)
		{
			try
			{
				FenbeRia.DmUserHandle user = FenbeRia.DmUserHandleManager.Instance.FindUserByIpAddress(dest.ip);
				FenbeRia.NetworkManager.Instance.SendBackupMessage(toJson(message), user, 1);
			}
			catch (System.Exception ex)
			{
				FenbeRia.Logger.Instance.Error(ex.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns null if building the object throws, and SendMessageByFsp passes that null on to
		/// SendBackupMessage.
		/// </summary>
		protected static JObject toJson(AuthMessage msg) 
		{
			try
			{
				return new JObject(
				    new JProperty (FUNCTION, FUNCTION_AUTH),
				    new JProperty ("VERSION", msg.header.verion),
				    new JProperty ("TO", msg.header.to),
				    new JProperty ("FROM", msg.header.from),
				    new JProperty ("REQUEST", msg.header.request),
				    new JProperty ("SID", msg.header.sid),
				    new JProperty ("CODE", msg.control.code),
				    new JProperty ("RAND", msg.data.rand),
				    new JProperty ("SIGNATURE", msg.data.signature));
			}
			catch (Exception ex)
			{
				FenbeRia.Logger.Instance.Error("packet toJson error: " + ex.ToString());
				return null;
			}
		}
	}
}
