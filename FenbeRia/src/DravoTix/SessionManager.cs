/*
 * Registry of sessions keyed by remote host id, holding at most one session per id; a duplicate
 * Add is logged and ignored, and a null id makes lookups return false or null. The two-argument
 * lookups also demand that the stored session's sid match, which ties an incoming message to the
 * current exchange. The nested IsExist calls inside locked methods re-enter the same monitor.
 */
using System.Collections.Generic;

namespace DravoTix
{
	/// <summary>
	/// Class SessionManager.
	/// Manage Remote provider end point
	/// </summary>
	class SessionManager
	{
		private Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
		/// <summary>
		/// Add
		/// </summary>
		/// <param name="id">session id</param>
		/// <param name="session">session</param>
		public void Add(string id, Session session)
		{
			if (id == null || session == null)
			{
				FenbeRia.Logger.Instance.Error("SessionManager add error: null value");
				return;
			}
			lock (this)
			{
				if (!IsExist(id))
				{
					_sessions.Add(id, session);
				}
				else
				{
					//Existed session with same id
					FenbeRia.Logger.Instance.Error(id + " alerady exist");
				}
			}
		}
		public bool IsExist(string id)
		{
			if (id == null)
			{
				return false;
			}
			bool ret = false;
            lock (this)
            {
                ret = _sessions.ContainsKey(id);
            }
            return ret;
		}
		/// <summary>
		/// Whether the specified session is created or not
		/// </summary>
		/// <param name="id">remote host id</param>
		/// <param name="sid">our host id</param>
		/// <returns></returns>
		public bool IsExist(string id, string sid)
		{
			if (id == null)
			{
				return false;
			}
			bool ret = false;
			lock (this)
			{
				if (!IsExist(id))
				{
					ret = false;
				}
				else
				{
					// After Reset the stored sid is empty, so a message that still carries the old
					// sid no longer matches.
					ret = _sessions[id].Profile.sid == sid;
				}
			}
			return ret;
		}
		public void Reset(string id)
		{
			lock (this)
			{
				if (IsExist(id))
				{
					_sessions[id].Reset();
				}
			}
		}
		public void Dispose()
		{
			lock (this)
			{
				foreach (Session s in _sessions.Values)
				{
					// Each session's timer is closed before the dictionary is emptied; Remove, by
					// contrast, drops an entry without disposing it.
					s.Dispose();
				}
				_sessions.Clear();
			}
		}
		public void Remove(string id)
		{
			lock (this)
			{
				if (IsExist(id))
				{
					_sessions.Remove(id);
					
				}

			}
			
		}
		public Session Get(string id)
		{
			Session session = null;
			lock (this)
			{
				if (IsExist(id))
				{
					session = _sessions[id];
				}
			}
			return session;
		}
		public Session Get(string id, string sid)
		{
			Session session = null;
			lock (this)
			{
				if (IsExist(id, sid))
				{
					session = _sessions[id];
				}
			}
			return session;
		}
	}
}
