using System.Linq;
using System.Threading;
using System.Timers;

namespace DravoTix
{
	/// <summary>
	///  Authorized State of the lifecycle of server
	/// </summary>
	class ServerAuthorizedState : IState
	{
		public State CurrentState()
		{
			return State.AUTHORIZED;
		}
		public void Entry(Session entity)
		{}
		public void Process(Session entity, AuthMessage message)
		{
			// A new message in the authorized state resets to NONE and is processed again as the
			// start of a new session.
			entity.Reset();
			//call Reset() to reset the state first.
			entity.Process(message);
		}
		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void CancelBind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public bool IsAuthorized()
		{
			return true;
		}
		public void Exit(Session entity)
		{}
	}

	class ServerLockedState : IState
	{
		
		/// <summary>
		/// This timer belongs to the state instance, so each session's LOCKED state keeps its own
		/// unlock timer; each Entry takes a new one, as Exit closes it.
		/// </summary>
		private System.Timers.Timer _timer = new System.Timers.Timer();
		/// <summary>
		/// 1000 * 60 ms = 60 seconds of lockout before the session resets to NONE.
		/// </summary>
		public const int LOCKED_PERIOD = 1000*60;//oneminutes
		Session _entity = null;
		public State CurrentState()
		{
			return State.LOCKED;
		}
		public void Entry(Session entity)
		{
			_timer = new System.Timers.Timer();
			_timer.Interval = LOCKED_PERIOD;
			_timer.AutoReset = false;
			// One handler on this Entry's timer; after Exit the timer is closed.
			_timer.Elapsed += new ElapsedEventHandler(stateTimeoutHandler);
			_timer.Start();
			_entity = entity;
		}
		public void Process(Session entity, AuthMessage message)
		{
			// While locked, every message is answered with LOCKED and reported; none of them moves
			// the state.
			AuthProtocolTool.Response(entity.Profile.remote.addr, AuthErrorCode.LOCKED, message);
			entity.HandleEvent(message, AuthErrorCode.LOCKED);
		}
		protected void stateTimeoutHandler(object sender, ElapsedEventArgs e)
		{
			this._entity.Reset();
		}

		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void CancelBind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public bool IsAuthorized()
		{
			return false;
		}
		public void Exit(Session entity)
		{
			_timer.Close();
		}
	}

	class ServerNoneState : IState
	{
		public State CurrentState()
		{
			return State.NONE;
		}
		public void Entry(Session entity)
		{
			
		}
		public void Process(Session entity, AuthMessage message)
		{
			// Messages that do not start a new session are dropped while idle.
			if (!AuthProtocolTool.IsNewSessionStart(message))
			{
				FenbeRia.Logger.Instance.Error("server none state receive illegal message,discard");
				return;
			}
			entity.SetSid(message.header.sid);
			entity.SetLocalRand(AuthEngine.Instance.GenerateRand());
			if (message.header.request == (int)RequestType.HELLO)
			{
				// The timer is started before the transition; when WAIT_INPUT expires, the session
				// returns to NONE.
				entity.StartTimer(message.header.request);
				entity.Transition(State.WAIT_INPUT);
				AuthProtocolTool.ResponseToClientWithRand(entity.Profile,AuthErrorCode.NEED_VERIFY, message);
			}
			else if (message.header.request == (int)RequestType.VERIFY)
			{
				// VERIFY skips input and uses the PIN already in the profile, which the factory
				// takes from the stored user.
				entity.StartTimer(message.header.request);
				// This process can use pin that is input by app last time 
				entity.Transition(State.WAIT_VALIDATE);
				AuthProtocolTool.ResponseToClientWithRand(entity.Profile,AuthErrorCode.NEED_VERIFY, message);
			}
			else
			{
				FenbeRia.Logger.Instance.Error("server none state receive wrong request");
			}
		}
		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void CancelBind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public bool IsAuthorized()
		{
			return false;
		}
		public void Exit(Session entity)
		{}
	}
	/// <summary>
	/// Server wait input pin State
	/// Entered when User receive HELLO message
	/// Server does not need to input pin,cause we use pin from cert.pin
	/// </summary>
	class ServerWaitInputState : IState
	{
		protected AuthMessage _bindReqMessage = new AuthMessage();
		public State CurrentState()
		{
			return State.WAIT_INPUT;
		}
		public void Entry(Session entity)
		{}
		public void Process(Session entity, AuthMessage message)
		{
			entity.SetRemoteRand(message.data.rand);
			// The request is kept so that ValidateInput and CancelBind can answer it and validate
			// against it later.
			_bindReqMessage = message;
			entity.HandleEvent(message, AuthErrorCode.NEED_PIN);//request input pin
		}
		protected void HandleFailed(Session entity, AuthMessage message)
		{
			entity.Failed();
			if (entity.IsNeedLock())
			{
				//send response to client need lock
				AuthProtocolTool.Response(entity.Profile.remote.addr, AuthErrorCode.LOCKED, message);
				entity.Transition(State.LOCKED);
				entity.HandleEvent(message, AuthErrorCode.LOCKED);
			}
			else
			{
				//Wait Input State will start timer when time out has been handled in base class.
				//So need to star again
				entity.StartTimer(message.header.request);
				entity.SetLocalRand(AuthEngine.Instance.GenerateRand());
				AuthProtocolTool.ResponseToClientWithRand(entity.Profile, AuthErrorCode.FAILED, message);
				//the application should validate again
				entity.HandleEvent(_bindReqMessage, AuthErrorCode.FAILED);
			}
		}
		/// <summary>
		/// Get valiate command from application layer after Message NEED_PIN been handled.
		/// we should use exisiting pin from cert.pin
		/// </summary>
		/// <param name="entity"></param>
		public void ValidateInput(Session entity)
		{
			bool bRet = AuthProtocolTool.Validate(entity.Profile, _bindReqMessage);
			if (bRet)
			{
			    //Authorized state will call entity.reset() to stop timer first
				entity.Transition(State.AUTHORIZED);
				AuthProtocolTool.ResponseToClient(entity.Profile, AuthErrorCode.SUCCESSED, _bindReqMessage);
				entity.HandleEvent(_bindReqMessage, AuthErrorCode.SUCCESSED);
			}
			else
			{ 
					HandleFailed(entity,_bindReqMessage);
			}
		}
		public void CancelBind(Session entity)
		{
			// The cancellation goes to the client before Reset, while the stored request still
			// holds its sid.
			AuthProtocolTool.Response(entity.Profile.remote.addr, AuthErrorCode.PROCEDURE_CANCELED, _bindReqMessage);
			entity.Reset();
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public bool IsAuthorized()
		{
			return false;
		}
		public void Exit(Session entity)
		{
			entity.ClearFailCount();
		}
	}
	/// <summary>
	///  Server wait Validate State
	///  Enter when User receive Verify  from remote Client.
	///  We should calc the lastmd5 and verify the message.
	/// </summary>
	class ServerWaitValidateState: IState
	{

		public State CurrentState()
		{
			return State.WAIT_VALIDATE;
		}
		public void Entry(Session entity)
		{ 
			
		}
		protected void HandleFailed(Session entity, AuthMessage message)
		{
			// There is no retry on VERIFY: one mismatch resets the session, then the app and the
			// client are told.
			entity.Reset();
			entity.HandleEvent(message, AuthErrorCode.FAILED);
			AuthProtocolTool.Response(entity.Profile.remote.addr, AuthErrorCode.FAILED, message);
		}

		public void Process(Session entity, AuthMessage message)
		{
			entity.SetRemoteRand(message.data.rand);
			bool ret = AuthProtocolTool.Validate(entity.Profile, message);
			if (ret)
			{
				entity.Transition(State.AUTHORIZED);
				AuthProtocolTool.ResponseToClient(entity.Profile,AuthErrorCode.SUCCESSED, message);
				entity.HandleEvent(message, AuthErrorCode.SUCCESSED);
			}
			else
			{
				HandleFailed(entity, message);
			}
		}
		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void CancelBind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public bool IsAuthorized()
		{
			return false;
		}
		public void Exit(Session entity)
		{
				   
		}
	}

}
