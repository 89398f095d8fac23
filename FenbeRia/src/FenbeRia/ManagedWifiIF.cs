/*
 * Defines the SsidType codes for absent, base-62-encoded or plain SSIDs, and UdpState, which pairs
 * a UdpClient with its IPEndPoint.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using NativeWifi;

namespace FenbeRia
{
    public enum SsidType : int
    {
        SsidNone = 0,
        SsidEncodedBase62 = 1,
        SsidNotEncoded = 2,
    }

    internal class UdpState
    {
        public UdpClient client;
        public IPEndPoint endPoint;
    }
}
