/*
 * Holds one DHCP option as code, length and value bytes, and renders it for logs with the value as
 * dot-separated hex.
 */
using System;
using System.Text;

namespace SolriTor.SimpleDhcp
{
    class DhcpOption
    {
        public byte code;             // no zero means makes sense
        public byte len;
        public byte[] value;

        public DhcpOption()
        {
            code = 0;
            len = 0;
            value = null;
        }

        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Tag:{0:d}\r\n", code);
                sb.AppendFormat("Length:{0:d}\r\n", len);
                if (null != value)
                {
                    // Prints the value up to len bytes, e.g. len 4 with {192, 168, 0, 1} gives
                    // "c0.a8.0.1". An empty value, or one shorter than len, throws, and the catch
                    // returns an empty string.
                    string s = string.Format("{0:x}", value[0]);
                    for (int i = 1; i < len && i < 256; i++)
                    {
                        s += string.Format(".{0:x}", value[i]);
                    }
                    sb.AppendLine(s);
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("DhcpOption ToString Error: " + e.Message);
                return "";
            }
        }
    }
}
