namespace DravoTix
{
	struct PeerInfo
	{
		public string id;
		public Address addr;
		public string rand;
	}

	// what one session knows of both ends; type is the local role
	class SessionProfile
	{
		public PeerInfo local;
		public PeerInfo remote;
		public UserType type;
		public string pin;
		public string sid;
	}
}
