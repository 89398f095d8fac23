using System.Linq;

namespace DravoTix
{
	class SessionFactory
	{
		/// <summary>
		///  Create new Client Session
		///  Pls ensure the receiver is existed
		/// </summary>
		/// <param name="to"></param>
		public static ClientSession CreateClientSession(Address dest,string to, string host_id)
		{
			// An empty or null peer id is rejected before any user lookup.
			if (to == null || to == "")
			{
				//contain more infomation to apk startvalidate
				throw new CertFailException(AuthErrorCode.PARAMETERS_ERROR);
			}
			IUser usr = new UserProxy(to, host_id);
			// A peer already stored as a client cannot be treated as a server; otherwise the
			// stored PIN, if any, is used.
			if (usr.IsClient())
			{
				throw new CertFailException(AuthErrorCode.ILLEGAL_SERVER);
			}
			SessionProfile profile = new SessionProfile();
			profile.remote.id = to;
			profile.remote.addr = dest;
			profile.local.id = host_id;
			profile.type = UserType.CLIENT;
			profile.pin = usr.GetPin();
			return new ClientSession(profile);
		}
		public static ServerSession CreateServerSession(Address from, AuthMessage request, string host_id)
		{
			IUser usr = new UserProxy(request.header.from, host_id);
			// Only HELLO and VERIFY can open a server session; any other request throws
			// PARAMETERS_ERROR.
			if (request.header.request == (int)RequestType.VERIFY)
			{
				// VERIFY needs an existing pairing, because the PIN comes from storage.
				if (!usr.IsExist())
				{
					//Error: Not bind with any pin
					//it means calling VERIFY before a bind call!
					throw new CertFailException(AuthErrorCode.NOT_BIND);
				}
				//Ok,the cert file will provide the pin first
			}
			else if (request.header.request == (int)RequestType.HELLO)
			{
				//a HELLO call must create a new cert file
				if (usr.IsServer())
				{
					throw new CertFailException(AuthErrorCode.ILLEGAL_CLIENT);
				}
			}
			else
			{
				throw new CertFailException(AuthErrorCode.PARAMETERS_ERROR);
			}
			SessionProfile profile = new SessionProfile();
			profile.remote.id = request.header.from;
			profile.remote.addr = from;
			profile.local.id = host_id;
			profile.type = UserType.SERVER;
			profile.pin = usr.GetPin();
			return new ServerSession(profile);
		}
	}
}
