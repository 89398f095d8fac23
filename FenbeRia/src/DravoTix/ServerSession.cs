/*
 * Server-side authorization state machine: each entry point takes the session lock and hands the
 * call to the current IState object, which moves the session with Transition and reports results
 * through HandleEvent. Transition runs the old state's Exit before the new state's Entry, so
 * per-state cleanup such as closing the LOCKED timer or clearing the fail count happens on every
 * change. A successful HELLO records the remote peer as a client with the session pin, while
 * Validate and Bind are answered with ILLEGAL_SERVER.
 */
using System.Linq;
using FenbeRia;

namespace DravoTix
{
	/// <summary>
	///  Session Used to do authorization task
	///  It is a state machine
	/// </summary>
	class ServerSession : Session
	{
		private IState _state = new ServerNoneState();//current state
		private IState[] _state_vec = StateVector();
		IUser _usr = null;//Ensure the receiver is a Server or not
		public ServerSession(SessionProfile profile)
		{
			_profile = profile;
			_usr = new UserProxy(profile.remote.id, profile.local.id);
		}
		/// <summary>
		/// Transit _state from current state to another state
		/// </summary>
		/// <param name="state"></param>
		public override void Transition(State state)
		{ 
			lock (this)
			{
				_state.Exit(this);
				// The State value indexes the vector directly; the server has no WAIT_RESPONSE
				// state (its slot is null), so that value must never be passed here.
				_state = _state_vec[(int)state];
				_state.Entry(this);
			}
		}
		/// <summary>
		/// call current state's process
		/// </summary>
		/// <param name="message"></param>
		public override void Process(AuthMessage message)
		{ 
			lock (this)
			{
				// The timeout is stopped before every message; states that expect another message,
				// such as NONE and WAIT_INPUT, start it again themselves.
				StopTimer();
				_state.Process(this, message);
			}
		}
		public override void ValidateInput(string pin)
		{ 
			lock (this)
			{
				this.SetPin(pin);
				_state.ValidateInput(this);
			}
		}
		public override void CancelBind()
		{ 
			lock (this)
			{
				_state.CancelBind(this);
			}
		}
		public override void HandleEvent(AuthMessage request, AuthErrorCode code)
		{

			lock (this)
			{
				if (code == AuthErrorCode.SUCCESSED && request.header.request == (int)RequestType.HELLO)
				{
					_usr.Add(UserType.CLIENT, this.Profile.pin);
				}
				if (AuthCenter.ServerEventHandler != null)
				{
					AuthCenter.ServerEventHandler(this, new AuthEventArgs(this.Profile.remote.id, code, request.header.sid));
				}
			}
		}
		public override bool IsAuthorized()
		{
			bool ret = false;
			lock (this)
			{
				ret = _state.CurrentState() == State.AUTHORIZED;
			}
			return ret;
		}
		public override void Validate()
		{
			HandleEvent(new AuthMessage(), AuthErrorCode.ILLEGAL_SERVER);
		}
		public override void Bind(string pin)
		{
			HandleEvent(new AuthMessage(), AuthErrorCode.ILLEGAL_SERVER);
		}
		public static IState[] StateVector()
		{
			IState[] vec = new IState[7];
			vec[(int)State.NONE] = new ServerNoneState();
			vec[(int)State.WAIT_INPUT] = new ServerWaitInputState();
			vec[(int)State.WAIT_RESPONSE] = null;
			vec[(int)State.AUTHORIZED] = new ServerAuthorizedState();
			vec[(int)State.LOCKED] = new ServerLockedState();
			vec[(int)State.WAIT_VALIDATE] = new ServerWaitValidateState();
			return vec;
		}
	}
}
