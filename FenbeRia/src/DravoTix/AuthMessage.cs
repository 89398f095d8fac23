namespace DravoTix
{
	// a struct: responses copy it and swap to/from
	public struct AuthMsgHeader
	{
		public int verion;
		public string to;
		public string from;
		public int request;
		public string sid;
	}

	public struct AuthMsgData
	{
		public string rand;
		public string signature;
	}

	public struct AuthMessage
	{
		public AuthMsgHeader header;
		public AuthMsgContronl control;
		public AuthMsgData data;
	}
}
