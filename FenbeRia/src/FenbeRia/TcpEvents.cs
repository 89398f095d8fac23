/*
 * Declares the delegate signatures and event-argument classes that carry received TCP packets,
 * lost connections, login results, invites and network status changes to their handlers. Every
 * argument class takes its values in its constructor and keeps them behind private setters, so
 * handlers can read them but not replace them. Most packet events derive from TcpPacketEventArgs
 * and add nothing but their type, so the type tells a handler what kind of packet it holds.
 * LoginResponseEventArgs adds an accept flag. CommandEventArgs, TcpConnectionEventArgs,
 * AcceptWlanInviteEventArgs and NetworkStatusChangedArgs stand apart from that base.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    public delegate void CommandReceivedEventHandler(object sender, CommandEventArgs e);
    public delegate void DisconnectedEventHandler(object sender, TcpConnectionEventArgs e);

    public delegate void LogoutMsgReceivedEventHandler(object sender, LogoutMsgReceivedEventArgs e);
    public delegate void LoginResponseEventHandler(object sender, LoginResponseEventArgs e);
    /// <summary>
    /// Host and client heartbeat handlers take the same argument class, so nothing in the arguments
    /// tells the two apart; only the delegate type a handler is attached through does.
    /// </summary>
    public delegate void HostHeartBeatReceivedEventHandler(object sender, HeartBeatReceivedEventArgs e);
    public delegate void ClientHeartBeatReceivedEventHandler(object sender, HeartBeatReceivedEventArgs e);
    public delegate void UserProtocolMsgReceivedEventHandler(object sender, UserProtocolMsgReceivedEventArgs e);
    public delegate void LoginConfirmationReceivedEventHandler(object sender, LoginConfirmationReceivedEventArgs e);
    public delegate void LoginRequestReceivedEventHandler(object sender, LoginRequestReceivedEventArgs e);
    public delegate void EvictMemberReceivedEventHandler(object sender, EvictMemberReceivedEventArgs e);
    public delegate void FspMessageReceivedEventHandler(object sender, FspMessageReceivedEventArgs e);
    public delegate void FwdMessageReceivedEventHandler(object sender, FwdMessageReceivedEventArgs e);
    public delegate void ChatMessageReceivedEventHandler(object sender, ChatMessageReceivedEventArgs e);
    /// <summary>
    /// Unlike the other handlers, this one receives the control message as a JSON object itself
    /// rather than wrapped in an EventArgs class.
    /// </summary>
    public delegate void TcpControlMessageReceivedEventHandler(object sender, JObject e);

    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);

    /// <summary>
    /// Does not derive from TcpPacketEventArgs and exposes its packet as DmTcpPacket, not
    /// TcpPacket, so code that handles both kinds must read each property by its own name.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(DmTcpPacket packet)
        {
            DmTcpPacket = packet;
        }

        public DmTcpPacket DmTcpPacket { get; private set; }
    }

    public class TcpConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Port -1 marks that only the address is known, so a handler must check for it before it
        /// uses RemotePort.
        /// </summary>
        public TcpConnectionEventArgs(IPAddress ip) : this(ip, -1)
        {
        }

        public TcpConnectionEventArgs(IPAddress ip, int port)
        {
            RemoteIp = ip;
            RemotePort = port;
        }

        public IPAddress RemoteIp { get; private set; }

        public int RemotePort { get; private set; }
    }

    /// <summary>
    /// Base of the event arguments that carry one received packet.
    /// </summary>
    public class TcpPacketEventArgs : EventArgs
    {
        public TcpPacketEventArgs(DmTcpPacket packet)
        {
            TcpPacket = packet;
        }

        public DmTcpPacket TcpPacket { get; private set; }
    }

    /// <summary>
    /// These subclasses add no members. Each one wraps the same TcpPacket, and only its type tells
    /// a handler's signature which message it expects.
    /// </summary>
    public class LoginRequestReceivedEventArgs : TcpPacketEventArgs
    {
        public LoginRequestReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class LogoutMsgReceivedEventArgs : TcpPacketEventArgs
    {
        public LogoutMsgReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class HeartBeatReceivedEventArgs : TcpPacketEventArgs
    {
        public HeartBeatReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class LoginConfirmationReceivedEventArgs : TcpPacketEventArgs
    {
        public LoginConfirmationReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class EvictMemberReceivedEventArgs : TcpPacketEventArgs
    {
        public EvictMemberReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class UserProtocolMsgReceivedEventArgs : TcpPacketEventArgs
    {
        public UserProtocolMsgReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class FspMessageReceivedEventArgs : TcpPacketEventArgs
    {
        public FspMessageReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class FwdMessageReceivedEventArgs : TcpPacketEventArgs
    {
        public FwdMessageReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class ChatMessageReceivedEventArgs : TcpPacketEventArgs
    {
        public ChatMessageReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
    }

    public class LoginResponseEventArgs : TcpPacketEventArgs
    {
        /// <summary>
        /// The raiser passes the result apart from the packet, so a handler can read Accepted
        /// without decoding the packet.
        /// </summary>
        public LoginResponseEventArgs(bool accepted, DmTcpPacket packet) : base(packet)
        {
            Accepted = accepted;
        }

        public bool Accepted { get; private set; }
    }

    public class AcceptWlanInviteEventArgs : EventArgs
    {
        public AcceptWlanInviteEventArgs(DmWlanUser host)
        {
            Host = host;
        }

        /// <summary>
        /// The user who sent the invite.
        /// </summary>
        public DmWlanUser Host { get; private set; }
    }

    public class NetworkStatusChangedArgs : EventArgs
    {
        /// <summary>
        /// The value is stored as given, with no check against the bits the mask defines.
        /// </summary>
        public NetworkStatusChangedArgs(uint availability)
        {
            Availability = availability;
        }

        /// <summary>
        /// NetworkAvailabilityMask bits.
        /// </summary>
        public uint Availability { get; private set; }
    }
}
