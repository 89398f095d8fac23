/*
 * Defines what a state may ask of the engine that owns it, plus the enums naming the states, the
 * causes passed with a transition and the messages delivered to states or to the interaction
 * callback.
 */
using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// What a state needs from its owner (the Engine): move to another state, show a status
    /// line, and read the adapter status.
    /// </summary>
    public interface IStateContext
    {
        void Transition(StateID id, StateTransitionCause reason, object @var = null);
        void Update(object status);
        DmNiEventManager GetNiManager();
    }

    public enum StateID
    {
        Idle,
        PreStarting,
        HotSpotStarting,
        HotSpotStarted,
        HotSpotJoining,
        HotSpotJoined,
        HotSpotStoping,
        HotSpotStoped,
        WlanStarting,
        WlanStarted,
        WlanJoining,
        WlanJoined,
        WlanReady,
        AllStarting,
        AllStarted,
        Failed,
        EndOfStateID
    }

    public enum StateTransitionCause
    {
        EngineStart,
        EngineStop,
        EngineSuspend,
        NetworkRepair,
        WinXp,
        WmiDisabled,
        AllFailed,
        StartWlanFailed,
        StartHotspotFailed,
        StartHotspotTimeout,
        DriverStartHotspotFailed,
        LanConnected,
        LanDisconnected,
        UserJoinWlan,
        UserQuitGroup,
        CommonError,
        JoinGroupAckError,
        JoinGroupNackError,
        JoinGroupRejected,
        IcsStop
    }

    public enum StateMessage
    {
        /// <summary>
        /// Program's interaction callback expects a DmWlanUser with this message and a DmTcpPacket
        /// with LoginReqReceived.
        /// </summary>
        WlanInviteReceived,
        LoginReqReceived,
        LoginReqGranted,
        LoginAckRespReceived,
        LoginNackRespReceived,
        LoginConfirmationReceived,
        LogoutReceived,
        HostHeartBeatReceived,
        ClientHeartBeatReceived,
        UserProtocolMsgReceived,
        FspMsgReceived,
        FwdMsgReceived,
        ChatMsgReceived,
        EvictMember,
        EvictUser,
        ClientDisconnected,
        UserQuit
    }
}
