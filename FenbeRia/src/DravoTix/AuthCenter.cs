/*
 * Runs the authentication endpoint for one host id. Incoming messages go through Process, which
 * checks the header and then either routes the message to an existing session or, for a fresh
 * handshake, creates a server session. Outgoing BindTo and ValidateTo find or create a client
 * session and start the exchange. Sessions live in a SessionManager keyed by peer id, and bound
 * users live in a UserManager created for the same host id. Failures reach the application only
 * through two static delegates, so every AuthCenter instance reports to whichever handlers were
 * registered last.
 */
using System;

namespace DravoTix
{
    public class AuthServiceProvider
    {
        /// <summary>
        /// Hides the concrete AuthCenter. Each call builds a new center with its own session and
        /// user managers, but all centers share the static event handlers.
        /// </summary>
        public static IAuth Create(string host_id)
        {
			return new AuthCenter(host_id);
        } 
    }

	class AuthCenter : IAuth, ISender, IDisposable {
		private	SessionManager	_sessionMgr;
		private string		    _host_id;
		private IUserManager	_usrMgr;
		
		/// <summary>
		/// Static, so these handlers are shared by every AuthCenter. While a handler is null,
		/// errors of that kind are only logged.
		/// </summary>
		public static AuthEventHandleDelegate ServerEventHandler = null;
		public static AuthEventHandleDelegate ClientEventHandler = null;
		
		/// <summary>
		/// Replaces any earlier handler rather than adding to it.
		/// </summary>
		public void RegServerEventHandler(AuthEventHandleDelegate handler)
		{
			ServerEventHandler = handler;
		}
		
		public void RegClientEventHandler(AuthEventHandleDelegate handler)
		{
			ClientEventHandler = handler;
		}

		public String HostId()
		{
			return _host_id;
		}

		public AuthCenter(string id)
		{
			_sessionMgr = new SessionManager ();
			_host_id = id;
			_usrMgr = new UserManager (id);
		}

		/// <summary>
		/// Routing order matters. An exact id and sid match is processed as it is. A match on the
		/// id alone means the peer arrived with a new sid, so the session adopts that sid and the
		/// sender address before processing. Only an unknown peer falls through to ProcessOffline.
		/// </summary>
		public void Process(Address from, AuthMessage request)
		{	
			AuthProtocolTool.PrintMessge(HostId(), request);
			
			if ( !CheckMsgHdr(request) )
			{
				FenbeRia.Logger.Instance.Error("Process receive msg with illegal header");
				return ;
			}

			if ( OnLine(request.header.from, request.header.sid) ) {
				ProcessOnline(request);
				return ;
			}
			
			if ( OnLine(request.header.from) ) {
				Session entity = FetchOnline(request.header.from);
				entity.SetSid(request.header.sid);
				entity.SetRemoteAddr(from);
				ProcessOnline(request);
				return ;
			}

			ProcessOffline(from, request);
			
			return ;
		}
		
		/// <summary>
		/// Answers through a new UserProxy for the id and this host, not through the session table.
		/// </summary>
		public bool IsBindedServer(string id)
		{
			IUser entity = new UserProxy(id, HostId());
			return entity.IsServer();
		}

		/// <summary>
		/// Needs a live session whose sid matches. An unknown id, a stale sid or a session not yet
		/// authorized all give false.
		/// </summary>
		public bool IsAuthorized(string id, string sid)
		{
			Session entity = FetchOnline(id, sid);
			return ( entity != null && entity.IsAuthorized() );
		}

		public User[] GetBindedDevices()
		{
			return _usrMgr.GetAll();
		}
		
		/// <summary>
		/// Locking this serialises BindTo with ValidateTo, so two calls for the same peer cannot
		/// both create and register a session. An existing session for the id is reused; otherwise
		/// a client session is created and registered under its profile's remote id. A
		/// CertFailException keeps its own error code for the client handler, and any other
		/// exception is reported as UNDEFINED_ERROR.
		/// </summary>
		public void BindTo(Address dest, string to, string pin)
		{
			lock(this)
			{
				try {
					Session client_entity = FetchOnline(to);
					if ( client_entity == null )
					{
						client_entity = SessionFactory.CreateClientSession(dest, to, HostId());
						AddOnLine(client_entity);
					}

					if ( client_entity != null ) {
						client_entity.Bind(pin);
					} 
				}
				catch(CertFailException ex)
				{
					FenbeRia.Logger.Instance.Error("create client session fail: " + ex.ToString());
					HandleClientException(to, ex.errCode);
				}
				catch(Exception ex)
				{
					FenbeRia.Logger.Instance.Error(ex.ToString());
					
					HandleClientException(to, AuthErrorCode.UNDEFINED_ERROR);
				}
			}
		}

		/// <summary>
		/// Takes the same find-or-create path as BindTo, but starts a validation instead of a bind.
		/// </summary>
		public void ValidateTo(Address dest, string to)
		{
			lock(this)
			{	
				try {
					Session client_entity = FetchOnline(to);
					if ( client_entity == null )
					{
						client_entity = SessionFactory.CreateClientSession(dest, to, HostId());
						AddOnLine(client_entity);
					}

					if ( client_entity != null ) {
						client_entity.Validate();
					}
				}
				catch(CertFailException ex)
				{
					FenbeRia.Logger.Instance.Error("ValidateTo fail,internal error: " + ex.ToString());
					HandleClientException(to, ex.errCode);
				}
				catch(Exception ex)
				{
					FenbeRia.Logger.Instance.Error("ValidateTo fail: " + ex.ToString());
					
					HandleClientException(to, AuthErrorCode.UNDEFINED_ERROR);
				}
			}
		}

		/// <summary>
		/// Feeds the pin entered on the serving side into an existing session, and takes no lock,
		/// unlike BindTo. A missing session is reported to the server handler, while exceptions
		/// thrown by the session go to the client handler.
		/// </summary>
		public void BindFrom(String from, string pin)
		{
			try {
				Session entity = FetchOnline(from);
				if ( entity == null ) {
					HandleServerException(from, AuthErrorCode.UNDEFINED_ERROR);
				} else {
					entity.ValidateInput(pin);
				}
			}
			catch(CertFailException ex)
			{
				FenbeRia.Logger.Instance.Error("BindFrom fail,internal error: " + ex.ToString());
				HandleClientException(from, ex.errCode);
			}
			catch(Exception ex)
			{
				FenbeRia.Logger.Instance.Error("BindFrom fail: " + ex.ToString());
				
				HandleClientException(from, AuthErrorCode.UNDEFINED_ERROR);
			}
		}

		/// <summary>
		/// Mirrors BindFrom but asks the session to abandon the bind. The log text reuses the
		/// BindFrom wording.
		/// </summary>
		public void CancelBind(String from)
		{
			try {
				Session entity = FetchOnline(from);
				if ( entity == null ) {
					HandleServerException(from, AuthErrorCode.UNDEFINED_ERROR);
				} else {
					entity.CancelBind();
				}
			}
			catch(CertFailException ex)
			{
				FenbeRia.Logger.Instance.Error("BindFrom fail,internal error: " + ex.ToString());
				HandleClientException(from, ex.errCode);
			}
			catch(Exception ex)
			{
				FenbeRia.Logger.Instance.Error("BindFrom fail: " + ex.ToString());
				
				HandleClientException(from, AuthErrorCode.UNDEFINED_ERROR);
			}
		}

		/// <summary>
		/// Drops the live session before deleting the stored user. The return value is only the
		/// result of the user deletion.
		/// </summary>
		public bool UnBind(string id)
		{
			_sessionMgr.Remove (id);
			return _usrMgr.Delete(id);
		}
		
		public void ResetSession(string id)
		{
			_sessionMgr.Reset(id);
		}
		
		public void Dispose()
		{
			_sessionMgr.Dispose ();
		}

		private void HandleClientException(string to, AuthErrorCode code) 
		{
			if ( ClientEventHandler != null )
			{
				ClientEventHandler(this, new AuthEventArgs(to, code));
			}
		}

		private void HandleServerException(string from, AuthErrorCode code)
		{
			if ( ServerEventHandler != null )
			{
				ServerEventHandler(this, new AuthEventArgs(from, code));
			}
		}

		private void ProcessOnline(AuthMessage request) 
		{
			Session entity = FetchOnline(request.header.from);
			if ( entity != null ) {
				entity.Process (request);
			}
		}

		/// <summary>
		/// Accepts a message only if all of these hold: the sender id and sid are non-empty, the
		/// target equals this host id, the request is BIND or CERTIFICATION, and the version equals
		/// PROTOCOL_VERSION. Process drops anything else without a reply.
		/// </summary>
		private bool CheckMsgHdr(AuthMessage request)
		{
			string desAddr   = request.header.from;
			string localAddr = request.header.to;
			
			if ( desAddr == null || desAddr == "" )
			{
				return false;
			}

			if ( localAddr == null || localAddr != HostId() )
			{
				return false;
			}

			if ( request.header.sid == null || request.header.sid == "" )
			{
				return false;
			}

			if ( request.header.request != (int)RequestType.BIND && 
			     request.header.request != (int)RequestType.CERTIFICATION )
			{
				return false;
			}
			if ( request.header.verion != AuthProtocolTool.PROTOCOL_VERSION )
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Handles a peer that has no session. Only a handshake opener, meaning a message with
		/// neither rand nor signature, may create a server session. Other messages belong to a
		/// session this host no longer holds and are discarded.
		/// </summary>
		private void ProcessOffline(Address from, AuthMessage request)
		{
			if ( !AuthProtocolTool.IsNewSessionStart(request) )
			{
				FenbeRia.Logger.Instance.Info("receive old session message,discard");
				return ;
			}


			try {
				Session server_entity = SessionFactory.CreateServerSession(from, request, HostId());
				AddOnLine(server_entity);
				server_entity.Process(request);
			}
			catch(CertFailException ex)
			{
				// A certification failure is answered to the sender with the error code and also
				// reported to the server handler. Other exceptions are only logged, and the sender
				// gets no reply.
				AuthProtocolTool.Response(from, ex.errCode, request);
				
				HandleServerException(request.header.from, ex.errCode);
				
				FenbeRia.Logger.Instance.Error("Create ServerCertificationEntity error: " + ex.errCode.ToString());
			}
			catch(Exception ex)
			{
				FenbeRia.Logger.Instance.Error(ex.ToString());
			}
		}

		private bool OnLine(string id)
		{
			return _sessionMgr.IsExist(id);
		}

		private bool OnLine(string id, string sid)
		{
			return _sessionMgr.IsExist (id, sid);
		}
		
		private Session FetchOnline(string id, string sid)
		{
			return _sessionMgr.Get (id, sid);
		}

		private Session FetchOnline(string id)
		{
			return _sessionMgr.Get (id);
		}			

		/// <summary>
		/// Keys the session by its remote peer id, which is the key the id-based OnLine and
		/// FetchOnline lookups search for.
		/// </summary>
		private void AddOnLine(Session entity)
		{
			_sessionMgr.Add (entity.Profile.remote.id, entity);
		}	
	}
}
