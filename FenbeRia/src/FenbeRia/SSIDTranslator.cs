using System;
using System.Text;

namespace FenbeRia
{
    /// <summary>
    /// What NetworkManager.GenerateSsidInfo reads from the SSID of a hotspot of this application.
    /// </summary>
    public class SsidInfo
    {
        public int version;
        public string leadText;
        public string displayName;
        public string shortMac;
        public int staticIpSubnet;
        public bool autoPwd;
        public int osType;
        public int extraSize;
        public bool clear;
        public int port;
    }

    /// <summary>
    /// Makes the SSID of the local hotspot in the 2.x form that NetworkManager.GenerateSsidInfo
    /// decodes: lead ("W" default password, "w" own password), checksum of the rest, MAC
    /// character, 4 characters of 24 bits (port &lt;&lt; 8 | subnet), flags, then the name, as is
    /// (flag 32) when it is ASCII, else in the base-62 form of NetworkManager.DecodeFrom62.
    /// </summary>
    public static class SSIDTranslator
    {
        private const string ENCODES_2X = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+-";
        private const string ENCODES_62 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        private const int FLAG_CLEAR = 32;

        public static string GenerateSsid(string name, bool isAscii, bool useDefaultPwd)
        {
            string mac = Utilities.GetMacAddress();
            int macValue = mac.Length >= 2 ? Convert.ToInt32(mac.Substring(mac.Length - 2), 16) : 0;
            // Subnet 0: the joiner takes the host at .1 of its own wireless subnet.
            int ipPort = NetworkManager.TCP_PORT << 8;

            StringBuilder rest = new StringBuilder();
            rest.Append(ENCODES_2X[macValue & 0x3f]);
            for (int i = 0; i < 4; i++)
            {
                rest.Append(ENCODES_2X[(ipPort >> (6 * i)) & 0x3f]);
            }
            rest.Append(ENCODES_2X[isAscii ? FLAG_CLEAR : 0]);
            rest.Append(isAscii ? Truncate(name, NetworkManager.DM_SSID_USERNAME_LENGTH_MAX_2X) : EncodeName(name));

            string lead = useDefaultPwd ? NetworkManager.SUPPORTED_2X[0] : NetworkManager.SUPPORTED_2X[0].ToLower();
            return lead + Checksum(rest.ToString()) + rest;
        }

        public static SsidInfo GenerateSsidInfo(string ssid)
        {
            return NetworkManager.GenerateSsidInfo(ssid);
        }

        /// <summary>
        /// Whether the SSID is that of a hotspot of this application.
        /// </summary>
        public static bool IsSsidAcceptable(string ssid)
        {
            return GenerateSsidInfo(ssid) != null;
        }

        private static char Checksum(string s)
        {
            byte sum = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                sum += b;
            }
            return ENCODES_2X[sum & 0x3f];
        }

        private static string Truncate(string s, int length)
        {
            return s.Length > length ? s.Substring(0, length) : s;
        }

        /// <summary>
        /// The longest start of the name whose encoding fits in the SSID.
        /// </summary>
        private static string EncodeName(string name)
        {
            string encoded = "";
            for (int i = 1; i <= name.Length; i++)
            {
                if (char.IsHighSurrogate(name[i - 1]) && i < name.Length)
                {
                    continue;
                }
                string next = EncodeTo62(Encoding.UTF8.GetBytes(name.Substring(0, i)));
                if (next.Length > NetworkManager.DM_SSID_USERNAME_LENGTH_MAX_2X)
                {
                    break;
                }
                encoded = next;
            }
            return encoded;
        }

        /// <summary>
        /// Six bits a character, high bits first; 'i', '+' and '/' are written "ia", "ib", "ic".
        /// </summary>
        private static string EncodeTo62(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            int buffer = 0;
            int bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 6)
                {
                    AppendChar62(sb, (buffer >> (bits -= 6)) & 0x3f);
                }
                buffer &= (1 << bits) - 1;
            }
            if (bits > 0)
            {
                AppendChar62(sb, (buffer << (6 - bits)) & 0x3f);
            }
            return sb.ToString();
        }

        private static void AppendChar62(StringBuilder sb, int value)
        {
            char c = ENCODES_62[value];
            if (c == 'i')
            {
                sb.Append("ia");
            }
            else if (c == '+')
            {
                sb.Append("ib");
            }
            else if (c == '/')
            {
                sb.Append("ic");
            }
            else
            {
                sb.Append(c);
            }
        }
    }
}
