/*
 * Implements three session states for the client side of the handshake. NONE starts a bind or a
 * validation: it starts a timer, assigns a fresh sid, moves to WAIT_RESPONSE and sends the
 * request. AUTHORIZED and LOCKED both restart a bind or validation by resetting the session first.
 * Both also reject pin input and bind cancellation with INVALID_OPERATION. All three states ignore
 * incoming messages.
 */
namespace DravoTix
{
	class ClientAuthorizedState: IState {
		public State CurrentState()
		{
			return State.AUTHORIZED;
		}
		
		/// <summary>
		/// Entering the authorized state clears the session's failure count.
		/// </summary>
		public void Entry(Session entity)
		{
			entity.ClearFailCount ();
		}
		
		public void Process(Session entity, AuthMessage message)
		{	
		}

		public void Validate(Session entity)
		{
			entity.Reset ();
			entity.Validate ();
		}
		
		/// <summary>
		/// After the reset, re-binds using the pin already stored in the profile.
		/// </summary>
		public void Bind(Session entity)
		{
			entity.Reset ();
			entity.Bind(entity.Profile.pin);
		}			
		
		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		
		public void CancelBind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		
		public bool IsAuthorized()
		{
			return true;
		}
		
		public void Exit(Session entity)
		{
		}	
	}
	
	class ClientLockedState: IState {
		public State CurrentState()
		{
			return State.LOCKED;
		}
		
		public void Entry(Session entity)
		{
		}
		
		public void Process(Session entity, AuthMessage message)
		{
		}

		public void Validate(Session entity)
		{
			entity.Reset ();
			entity.Validate ();
		}

		public void Bind(Session entity)
		{
			entity.Reset ();
			entity.Bind(entity.Profile.pin);
		}
		
		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		
		public void CancelBind(Session entity)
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
	
	class ClientNoneState: IState {
		public State CurrentState()
		{
			return State.NONE;
		}
		
		public void Entry(Session entity)
		{
		}
		
		public void Process(Session entity, AuthMessage message)
		{
		}

		public void ValidateInput(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		
		public void CancelBind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		
		/// <summary>
		/// The state changes to WAIT_RESPONSE before the request is sent, so the session is already
		/// waiting by the time a reply can arrive.
		/// </summary>
		public void Validate(Session entity)
		{
			entity.StartTimer(2);
			entity.SetSid (AuthEngine.Instance.GenerateSid());
			entity.Transition(State.WAIT_RESPONSE);
			
			AuthProtocolTool.RequestValidate(entity.Profile);
		}
		
		public void Bind(Session entity)
		{
			entity.StartTimer(1);
			entity.SetSid (AuthEngine.Instance.GenerateSid());
			entity.Transition(State.WAIT_RESPONSE);
			
			AuthProtocolTool.RequestBind(entity.Profile);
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
