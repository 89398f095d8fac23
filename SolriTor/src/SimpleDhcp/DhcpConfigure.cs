/*
 * Holds the server settings for DHCP replies: host address, subnet mask, a zero-padded host name
 * of SNAME_LENGTH bytes, and a list of distinct DNS server addresses. The setters and the DNS list
 * are guarded by lock(this), and DnsCollection hands out a copy of the list.
 */
using System.Runtime.CompilerServices;
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace SolriTor.SimpleDhcp
{
    class DhcpConfigure
    {
        public const uint DEFAULT_LEASE_TIME = 3600;
        /// <summary>
        /// AddressPool.IsExpired compares this with elapsed milliseconds: 3,600,000 + 60,000 =
        /// 3,660,000 ms, one hour plus one minute.
        /// </summary>
        public const uint DEFAULT_RECYCLE_INTERVAL = 3600 * 1000 + 60 * 1000;

        public byte[] SubnetMask { get; private set; }
        public byte[] Host { get; private set; }
        public byte[] HostName { get; private set; }

        private List<byte[]> _dnsSet = new List<byte[]>();

        public List<byte[]> DnsCollection()
        {
            List<byte[]> ret;
            // Locks on this, as AddDns and CleanDns do, so the copy never sees a change half done.
            lock (this)
            {
                ret = new List<byte[]>(_dnsSet);
            }
            return ret;
        }

        public DhcpConfigure()
        {
            InitHostName();

            Host = new byte[4];
            SubnetMask = new byte[4];
        }

        /// <summary>
        /// Copies the UTF-8 machine name into a 64-byte zeroed buffer, cut at 64 bytes. A name that
        /// fills the buffer has no terminating zero, which Bytes2UTF8String handles by using the
        /// whole array. On an empty name or an error, the buffer stays zeroed.
        /// </summary>
        private void InitHostName()
        {
            HostName = new byte[DhcpHeader.SNAME_LENGTH];
            try
            {
                string host = Dns.GetHostName();
                if (string.IsNullOrEmpty(host))
                {
                    return;
                }
                byte[] src = Encoding.UTF8.GetBytes(host);
                if (src.Length > HostName.Length)
                    Array.Copy(src, HostName, HostName.Length);
                else
                    Array.Copy(src, HostName, src.Length);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Dns.GetHostName Error: " + e.Message);
            }
        }

        /// <summary>
        /// IPAddress.Parse throws on malformed text, leaving Host unchanged; an IPv6 string would
        /// store 16 bytes.
        /// </summary>
        public void SetHost(string ip)
        {
            lock (this)
            {
                Host = IPAddress.Parse(ip).GetAddressBytes();
            }
        }

        public void SetSubnetMask(string ip)
        {
            lock (this)
            {
                SubnetMask = IPAddress.Parse(ip).GetAddressBytes();
            }
        }

        public void AddDns(string ip)
        {
            lock (this)
            {
                byte[] bytes = IPAddress.Parse(ip).GetAddressBytes();
                int index = _dnsSet.FindIndex(x => DhcpProtocol.BytesEqual(x, bytes));
                if (index < 0)
                {
                    _dnsSet.Add(bytes);
                }
            }
        }
        public void CleanDns()
        {
            lock (this)
            {
                _dnsSet.Clear();
            }
        }
    }
}
