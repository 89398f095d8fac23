namespace DravoTix
{
	// CLIENT and SERVER index the pre-shared keys in AuthEngine; stored as INT in CERT_USER
	public enum UserType
	{
		CLIENT = 0,
		SERVER = 1,
		ILLEGAL = 2
	}

	// the client sends BIND/CERTIFICATION, the states test HELLO/VERIFY: same values
	public enum RequestType
	{
		HELLO = 1,
		BIND = HELLO,
		VERIFY = 2,
		CERTIFICATION = VERIFY
	}

	// sent on the wire as CODE; requests carry 0
	public enum AuthErrorCode
	{
		SUCCESSED = 0,
		FAILED,
		NEED_VERIFY,
		NEED_PIN,
		PIN_INCORRECT,
		LOCKED,
		TIME_OUT,
		PROCEDURE_CANCELED,
		NOT_BIND,
		ILLEGAL_SERVER,
		ILLEGAL_CLIENT,
		PARAMETERS_ERROR,
		INVALID_OPERATION,
		UNDEFINED_ERROR
	}

	// indexes the sessions' state vectors
	enum State
	{
		NONE = 0,
		WAIT_INPUT,
		WAIT_RESPONSE,
		WAIT_VALIDATE,
		AUTHORIZED,
		LOCKED
	}
}
