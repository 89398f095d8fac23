/*
 * Computes the values of a challenge-response handshake: random challenges, session ids and
 * MD5-based signatures. A signature is the Base64 MD5 of a string built from HA1, the remote rand,
 * a literal "1", the local rand and HA2. HA1 is a role pre-shared key plus the pin, and HA2 is the
 * digest of the peer id. GenSignature builds this from this side's view. Verify rebuilds the
 * peer's version by swapping the key role, the id and the order of the two rands, so the two sides
 * agree only when they share the pin and the exchanged rands. The single instance is reached
 * through Instance.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DravoTix
{		
	class AuthEngine
	{
		/// <summary>
		/// Seeded by the static constructor from the current millisecond (0 to 999) and advanced by
		/// FakeRandString.
		/// </summary>
		private static	uint		CURSOR;

		static AuthEngine() {
			DateTime time = DateTime.Now;
			CURSOR = (uint)time.Millisecond;
		}

		private static AuthEngine	_engine = new AuthEngine();
		// share key, should be distributed by a secured channel;
		private static string[]		PRE_SHARE_KEY =
		{"<client-pre-shared-key>", "<server-pre-shared-key>"};

		private AuthEngine() {
		}

		/// <summary>
		/// Rebuilds the signature the peer should have sent and compares it with data.signature. A
		/// null digest never matches, so a hashing failure yields false.
		/// </summary>
		public bool Verify(SessionProfile profile, AuthMsgData data)
		{
			string remote_ha1 = Remote_HA1(profile);
			string remote_ha2 = Remote_HA2(profile);
			string remote_raw = RemoteRawSingature(remote_ha1, remote_ha2, profile);
			string signature = Digest (remote_raw);

	        FenbeRia.Logger.Instance.Debug("Verify remote: ");
	        FenbeRia.Logger.Instance.Debug("ha2: " + remote_ha2);
	        FenbeRia.Logger.Instance.Debug("remote rand: " + profile.remote.rand);
	        FenbeRia.Logger.Instance.Debug("local rand: " + profile.local.rand);
	        FenbeRia.Logger.Instance.Debug("signature: " + signature);

			return signature != null && signature.Equals (data.signature);
		}
		
		public static AuthEngine Instance {
			get {return _engine;}
		}

		/// <summary>
		/// Uses only the low four bits of each of 32 random bytes, giving 32 hex characters. For
		/// example, a byte 0x3A contributes 'A'.
		/// </summary>
		public string GenerateRand()
		{
			const string chars = "0123456789ABCDEF";
			byte[] buf = RandomBytes(32);

			StringBuilder rand = new StringBuilder(32);
			foreach (byte b in buf)
			{
				rand.Append(chars[b & 0x0F]);
			}

			return rand.ToString();
		}
		
		public string GenerateSid()
		{
			byte[] buf = RandomBytes(8);
			// Masking with long.MaxValue clears the sign bit, so the decimal sid is never negative
			// and has at most 19 digits.
			long value = BitConverter.ToInt64(buf, 0) & long.MaxValue;

			return value.ToString();
		}

		private static byte[] RandomBytes(int count)
		{
			byte[] buf = new byte[count];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(buf);
			}
			return buf;
		}

		public string HA1(SessionProfile profile)
		{
			string key = "";
			
			// The enum value indexes the key table. A value at or past the table length leaves the
			// key as the pin alone.
			if ( (int)profile.type < PRE_SHARE_KEY.Length )
			{
				key = PRE_SHARE_KEY[(int)profile.type];
			}

			key += profile.pin;
			
			return Digest (key);
		}

		/// <summary>
		/// Uses the opposite role's key, because the peer computed its HA1 with its own role. Any
		/// other type hashes the pin alone.
		/// </summary>
		public string Remote_HA1(SessionProfile profile)
		{
			string key = "";

			if ( profile.type == UserType.CLIENT )
			{
				key = PRE_SHARE_KEY[(int)UserType.SERVER];
			}
			else if ( profile.type == UserType.SERVER ) 
			{
				key = PRE_SHARE_KEY[(int)UserType.CLIENT];
			}
			key += profile.pin;

			return Digest (key);
		}
		
		/// <summary>
		/// Mirrors HA2: the peer hashed its remote id, which is this side's local id.
		/// </summary>
		public string Remote_HA2(SessionProfile profile)
		{
			return Digest(profile.local.id);
		}

		public string HA2(SessionProfile profile)
		{
			return Digest(profile.remote.id);
		}

		public string GenSignature(SessionProfile profile)
		{	
			string ha1 = HA1(profile);
			string ha2 = HA2(profile);
			string raw = LocalRawSingature(ha1, ha2, profile);

            FenbeRia.Logger.Instance.Debug("GenSignature: ");
            FenbeRia.Logger.Instance.Debug("ha2: " + ha2);
            FenbeRia.Logger.Instance.Debug("remote rand: " + profile.remote.rand);
            FenbeRia.Logger.Instance.Debug("local rand: " + profile.local.rand);
			
			return Digest (raw);
		}

		public AuthMsgData CreateCertificationData(SessionProfile profile)
		{	
			AuthMsgData data = new AuthMsgData ();
			
			data.rand = profile.local.rand;
			data.signature = GenSignature (profile);
			
			return data;
		}
		
		/// <summary>
		/// Cuts txt into three-character pieces and puts the next split character after each,
		/// repeating until width is reached, then truncates. For example, txt "abcdef", split "-"
		/// and width 6 build "abc-def-", which is cut to "abc-de".
		/// </summary>
		private string ChaosString(string txt, string split, int width)
		{	
			int i = 0;
			int j = 0;
			int k = 0;
			string str = "";
			int len = split.Length;
			for(i = 0; i < width; i += 4)
			{	
				for(j = 0; j < txt.Length && str.Length < width; j += 3)
				{	
					str += txt.Substring(j, 3);
					str += split[k % len];
					k++;
				}
			}
			
			if ( str.Length > width )
			{
				str = str.Substring(0, width);
			}
			
			return str;
		}

		/// <summary>
		/// Keeps at most 6 leading digits of a random uint. A value below 100000 is grown by up to
		/// ten rounds of multiplying by ten and adding CURSOR, which advances each round.
		/// </summary>
		private string FakeRandString()
		{
			byte[] buf = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(buf);
			}
			uint  RandKey   =   BitConverter.ToUInt32(buf, 0);
			uint  MinKey   =   100000;
			int   RandPower   =   6;
			
			for(int j = 0 ; j < 10 && RandKey < MinKey ; j++ ) {
				RandKey = RandKey*10 + CURSOR;
				CURSOR++;
			}
			
			if ( RandKey.ToString ().Length > RandPower )
			{
				return RandKey.ToString ().Substring (0, RandPower);
			}
			return RandKey.ToString ();
		}
		
		private string LocalRawSingature(string ha1, string ha2, SessionProfile profile)
		{
			string rawSignature = ha1 + profile.remote.rand + "1"
				+ profile.local.rand + ha2;
			
			return rawSignature;
		}

		/// <summary>
		/// Places the local and remote rands in the opposite order to LocalRawSingature, so the
		/// result equals the string the peer built as its own local signature.
		/// </summary>
		private string RemoteRawSingature(string ha1, string ha2, SessionProfile profile)
		{
			string rawSignature = ha1 + profile.local.rand + "1"
					+ profile.remote.rand + ha2;
			
			return rawSignature;
		}
		
		// null, not a digest, when hashing fails
		private string Digest(string text)
		{
			string raw_md5=null;
			try {
				MD5 md5 = new MD5CryptoServiceProvider(); 
				byte[] Message = Encoding.UTF8.GetBytes(text);  
				byte[] Result = md5.ComputeHash(Message);
				
				raw_md5 = Convert.ToBase64String(Result);
			} catch (Exception e) {
				FenbeRia.Logger.Instance.Info(e.ToString());
			}
			
			return raw_md5;
		}
	}
}
