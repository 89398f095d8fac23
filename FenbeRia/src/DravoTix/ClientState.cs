using System;

namespace DravoTix
{
	// Client's SendResponse State
	// Send Remote rand to Server
	class ClientWaitResponseState : IState
	{
		public State CurrentState()
		{
			return State.WAIT_RESPONSE;
		}
		public void Entry(Session entity)
		{}
		protected void HandleFailed(Session entity, AuthMessage message)
		{
			entity.Reset();
			entity.HandleEvent(message, (AuthErrorCode)message.control.code);
		}
		public void Process(Session entity, AuthMessage message)
		{
			//Get remote server's response
			if ((int)AuthErrorCode.NEED_VERIFY == message.control.code)
			{
				//Client need verify
				entity.Transition(State.WAIT_VALIDATE);
				// A fresh local rand for every response; the remote rand comes from the server
				// message.
				entity.SetLocalRand(AuthEngine.Instance.GenerateRand());
				entity.SetRemoteRand(message.data.rand);
				AuthProtocolTool.ResponseToServer(entity.Profile, message); 
				// Only VERIFY arms the timeout here; after a HELLO the client waits with no timer.
				if (message.header.request == (int)RequestType.VERIFY)
				{
					//need timer for calc pin
					entity.StartTimer(message.header.request);
				}
			}
			else
			{
				HandleFailed(entity, message);
			}
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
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
			// Leaving this state clears the failure counter.
			entity.ClearFailCount();
		}
	}

	class ClientWaitValidateState : IState
	{
		/// <summary>
		/// Current State
		/// </summary>
		/// <returns></returns>
		public State CurrentState()
		{
			return State.WAIT_VALIDATE;
		}
		/// <summary>
		/// State Entry Action
		/// </summary>
		public void Entry(Session entity)
		{}
		protected void HandleFailed(Session entity, AuthMessage message, int errCode)
		{
			//it is HELLO cmd,and the pin is wrong
			if (message.header.request == (int)RequestType.HELLO)
			{
				if ((int)AuthErrorCode.PROCEDURE_CANCELED == errCode)
				{
					entity.Reset();
					entity.HandleEvent(message, AuthErrorCode.PROCEDURE_CANCELED);
					return;
				}
				// Only a wrong PIN on HELLO counts toward the lock; three failures move to LOCKED
				// and send nothing further.
				entity.Failed();
				if (entity.IsNeedLock())
				{
					entity.Transition(State.LOCKED);
					entity.HandleEvent(message, AuthErrorCode.LOCKED);
					return;
				}
				// Below the lock limit, the client answers again with new rands and reports the
				// failure (the server's code, or PIN_INCORRECT for a server proof that failed), so
				// the user can retry.
				entity.SetRemoteRand(message.data.rand);
				entity.SetLocalRand(AuthEngine.Instance.GenerateRand());
				AuthProtocolTool.ResponseToServer(entity.Profile, message);
				entity.HandleEvent(message, (AuthErrorCode)errCode);
			}
			else{
				// Any failure on VERIFY ends the session immediately without a retry.
				entity.Reset();
				entity.HandleEvent(message, (AuthErrorCode)errCode);
			}
			
		}
		/// <summary>
		/// Process Received Message
		/// We should verify the server
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="message"></param>
		public void Process(Session entity, AuthMessage message)
		{
			if ((int)AuthErrorCode.SUCCESSED == message.control.code)
			{
				// SUCCESSED from the server is not trusted alone; the client also checks the
				// server's proof before authorizing.
				if (AuthProtocolTool.Validate(entity.Profile, message))
				{
					entity.Transition(State.AUTHORIZED);
					entity.HandleEvent(message, AuthErrorCode.SUCCESSED);
				}
				else
				{
					HandleFailed(entity, message, (int)AuthErrorCode.PIN_INCORRECT);
				}
			}
			else
			{
				HandleFailed(entity, message, message.control.code);
			}
		}
		public void Validate(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
		}
		public void Bind(Session entity)
		{
			entity.HandleEvent(new AuthMessage(), AuthErrorCode.INVALID_OPERATION);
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
			entity.ClearFailCount();
		}
	}
}
