/*
 * Declares the authentication contracts: IAuth is the public entry point, and the other four
 * interfaces, declared without an access modifier, are internal to the assembly and cover the host
 * id, one stored user, the user store and the per-session state.
 */
namespace DravoTix
{
	// sender is the AuthCenter or the Session that raised the event
	public delegate void AuthEventHandleDelegate(object sender, AuthEventArgs e);

	// what AuthServiceProvider hands out: the public face of AuthCenter
	public interface IAuth
	{
		void RegServerEventHandler(AuthEventHandleDelegate handler);
		void RegClientEventHandler(AuthEventHandleDelegate handler);
		void Process(Address from, AuthMessage request);
		bool IsBindedServer(string id);
		/// <summary>
		/// Authorization is asked for a peer id together with a session id, the sid carried in
		/// AuthMsgHeader.
		/// </summary>
		bool IsAuthorized(string id, string sid);
		User[] GetBindedDevices();
		void BindTo(Address dest, string to, string pin);
		void ValidateTo(Address dest, string to);
		void BindFrom(string from, string pin);
		void CancelBind(string from);
		bool UnBind(string id);
		void ResetSession(string id);
	}

	interface ISender
	{
		string HostId();
	}

	interface IUser
	{
		bool IsExist();
		bool IsServer();
		bool IsClient();
		string GetPin();
		bool Add(UserType type, string pin);
	}

	interface IUserManager
	{
		User Get(string id);
		User[] GetAll();
		bool Insert(User user);
		bool Update(User user);
		bool Delete(string id);
	}

	interface IState
	{
		State CurrentState();
		/// <summary>
		/// Every state method takes the Session it acts on as an argument, so the state object is
		/// told which session it is entering, handling or leaving.
		/// </summary>
		void Entry(Session entity);
		void Process(Session entity, AuthMessage message);
		void Validate(Session entity);
		void Bind(Session entity);
		void ValidateInput(Session entity);
		void CancelBind(Session entity);
		bool IsAuthorized();
		void Exit(Session entity);
	}
}
