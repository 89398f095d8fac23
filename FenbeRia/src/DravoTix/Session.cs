/*
 * Shared base for client and server sessions: it holds the SessionProfile (pin, sid, local and
 * remote ids, address and rands), counts failed attempts and owns a one-shot timeout timer.
 * Subclasses supply the state machine through the abstract members, and Reset and the timeout
 * handler call back into Transition and HandleEvent. Every entry point locks on the session
 * object; since C# monitors are reentrant, a state method already running under that lock can call
 * Reset, StartTimer or Transition without deadlock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Timers;
using FenbeRia;

namespace DravoTix
{
	//A session Entity type
	abstract class Session: ISender, IDisposable 
	{
		public abstract void Transition(State state);//State Transition.Implemented by Specific Entity.
		public abstract void HandleEvent(AuthMessage request, AuthErrorCode code);//An Event occured.Notify Observer
		public abstract void Process(AuthMessage message);//Process Session Message
		public abstract void Validate();
		public abstract void Bind(string pin);
		public abstract void ValidateInput(string pin);//if in Input State,There is a need to input pin
		public abstract void CancelBind();
		public abstract bool IsAuthorized();
		/// <summary>
		/// Timeout in milliseconds: 30000 gives the peer or the application 30 seconds to answer.
		/// </summary>
		public const int TIME_OUT_PERIOD = 30000;
		protected SessionProfile _profile = new SessionProfile();
		/// <summary>
		/// Raised by Failed and set back to zero by ClearFailCount, which several waiting states
		/// call from Exit.
		/// </summary>
		protected int _failCount = 0;
		protected System.Timers.Timer _stateTimer = new System.Timers.Timer();
		public Session()
		{
			_stateTimer.Interval = TIME_OUT_PERIOD;
			_stateTimer.Elapsed += new ElapsedEventHandler(StateTimeoutHandler);
			// With AutoReset off the timer fires at most once per Start, so every new wait needs
			// its own StartTimer call.
			_stateTimer.AutoReset = false;
			
		}
		public SessionProfile Profile
		{
			get { return _profile; }
		}
		protected void SetPin(string pin)
		{
			_profile.pin = pin;
		}
		public void SetSid(string sid)
		{
			_profile.sid = sid;
		}
		public void SetRemoteAddr(Address addr)
		{
			_profile.remote.addr = addr;
		}
		public void SetRemoteRand(string rand)
		{
			_profile.remote.rand = rand;
		}
		public void SetLocalRand(string rand)
		{
			_profile.local.rand = rand;
		}
		public string HostId()
		{
			return _profile.local.id;
		}
		public int Failed()
		{
			return ++_failCount;
		}
		public bool IsNeedLock()
		{
			// With the limit of 3, the third call to Failed (count 1, 2, 3) makes this true and
			// the caller moves to LOCKED.
			return _failCount >= 3;
		}
		public void ClearFailCount()
		{
			_failCount = 0;
		}
		/// <summary>
		/// Start State Timer
		/// </summary>
		/// <param name="type">Create or Connect</param>
		public void StartTimer(int type)
		{

			lock (this)
			{
				// Dispose sets the timer to null, so on a disposed session this becomes a no-op.
				if (_stateTimer != null)
				{
					FenbeRia.Logger.Instance.Info(HostId() + "[" + this.GetHashCode() + ": StartTimer()");
					_stateTimer.Start();
				}
			}
		}
		/// <summary>
		/// Stop State Timer
		/// </summary>
		public void StopTimer()
		{

			lock (this)
			{
				if (_stateTimer != null)
				{
					FenbeRia.Logger.Instance.Info(HostId() + "[" + this.GetHashCode() + "]: StopTimer()");
					_stateTimer.Stop();
				}

			}
		}
		/// <summary>
		/// Handle State Timeout Event
		/// </summary>
		protected void StateTimeoutHandler(object sender, ElapsedEventArgs e)
		{

			// Elapsed runs on a thread-pool thread, so this lock keeps a timeout from interleaving
			// with Process or the other entry points.
			lock (this)
			{
				FenbeRia.Logger.Instance.Info(HostId() + "[" + this.GetHashCode() + "]: StateTimeoutHandler");
				this.Reset();
				this.HandleEvent(new AuthMessage(), AuthErrorCode.TIME_OUT);
			}

		}
		public void Reset()
		{
			FenbeRia.Logger.Instance.Info(HostId() + "[" + this.GetHashCode() + "]: Reset()");

			lock (this)
			{
				// Stop the timer first so no timeout fires mid-reset, then leave the current state
				// (running its Exit), then clear sid so SessionManager.Get(id, sid) no longer
				// matches the old exchange.
				StopTimer();
				Transition(State.NONE);
				_profile.sid = "";
			}
		}
		public void Dispose()
		{
			FenbeRia.Logger.Instance.Info(HostId() + "[" + this.GetHashCode() + "]: Dispose()");
			lock (this)
			{
				if (_stateTimer != null)
				{
					_stateTimer.Close();
					_stateTimer = null;
				}
			}
		}
	}
	/// <summary>
	///  Session Used to do authorization task
	///  It is a state machine
	/// </summary>
	class ClientSession : Session
	{
		private IState _state = new ClientNoneState();//current state
		private IState[] _state_vec = StateVector();
		IUser _usr = null;//Ensure the receiver is a Server or not
		public ClientSession(SessionProfile profile)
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
				// The client has no WAIT_INPUT state; its slot in the vector is null and must not
				// be used.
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
				StopTimer();
				_state.Process(this, message);
			}
		}
		public override void HandleEvent(AuthMessage request, AuthErrorCode code)
		{ 
			lock (this)
			{
				if (code == AuthErrorCode.SUCCESSED && request.header.request == (int)RequestType.HELLO)
				{
					_usr.Add(UserType.SERVER, this.Profile.pin);
				}
				if (AuthCenter.ClientEventHandler != null)
				{
					AuthCenter.ClientEventHandler(this, new AuthEventArgs(this.Profile.remote.id, code, request.header.sid));
				}
			}
		}
		public override void Validate()
		{ 
			lock (this)
			{
				// Verification is refused with NOT_BIND, without touching the state, unless _usr
				// reports the remote as a server.
				if (!_usr.IsServer())
				{
					HandleEvent(new AuthMessage(), AuthErrorCode.NOT_BIND);
					return;
				}
				_state.Validate(this);
			}
		}
		public override void Bind(string pin)
		{
			lock (this)
			{
				// The pin is stored before the state runs so the state's Bind finds it in Profile.
				this.SetPin(pin);
				_state.Bind(this);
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
		public override void ValidateInput(string pin)
		{
			HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public override void CancelBind()
		{
			HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public static IState[] StateVector()
		{
			IState[] vec = new IState[7];
			vec[(int)State.NONE] = new ClientNoneState();
			vec[(int)State.WAIT_INPUT] = null;
			vec[(int)State.WAIT_RESPONSE] = new ClientWaitResponseState();
			vec[(int)State.AUTHORIZED] = new ClientAuthorizedState();
			vec[(int)State.LOCKED] = new ClientLockedState();
			vec[(int)State.WAIT_VALIDATE] = new ClientWaitValidateState();
			return vec;
		}
	}
}
