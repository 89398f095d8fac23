/*
 * Chooses the startup state after saving connection status and, for a repair request, running an
 * automatic network repair. On Windows XP only whether Ethernet or Wi-Fi is NORMAL matters.
 * Otherwise the configured group mode decides: the Ethernet-AP mode, the WMI check, the smart mode
 * and the Wi-Fi SAP mode each map interface status onto WlanReady, AllStarting, HotSpotStarting or
 * Failed. For a connected Wi-Fi card, whether its SSID is acceptable also counts. Entry clears the
 * shared user list before the base entry runs.
 */
using System.Windows.Threading;
using FenbeRia;
using ApiClient = FenbeRia.ApiClient;

namespace PrileVan
{
    public class StatePreStarting : State
    {
        public StatePreStarting(IStateContext context)
            : base(StateID.PreStarting, context)
        {
        }

        private void HandleEngineStart()
        {
            DmNiEventManager niManager = Context.GetNiManager();
                if (Utilities.IsWindowsXp)
                {
                    if (niManager.EthernetStatus == DmNiStatus.NORMAL ||
                        niManager.WifiStatus == DmNiStatus.NORMAL)
                    {
                        Transition(StateID.WlanReady, StateTransitionCause.WinXp);
                    }
                    else
                    {
                        Transition(StateID.Failed, StateTransitionCause.AllFailed);
                    }
                }
                else
                {
                    // If the mode matches none of the three handled modes and WMI is running, the
                    // method returns without any transition.
                    int userGroupMode = IniFile.Instance.GetDefaultGroupMode();

                    //---------------------------------------------
                    // 如果使用WifiAP模式
                    //---------------------------------------------
                    if (userGroupMode == (int)HOTSPOT_MODE.MODE_ETHERNET_AP)
                    {
                        // Ethernet-AP mode is checked before WMI, so it reaches WlanReady even
                        // when WMI is not running.
                        if (niManager.EthernetStatus == DmNiStatus.NORMAL || niManager.WifiStatus == DmNiStatus.NORMAL)
                        {
                            Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
                        }
                        else
                        {
                            Transition(StateID.Failed, StateTransitionCause.StartWlanFailed);
                        }
                        return;
                    }

                    //是不是可以用VWifi
                    bool bUseVWifi = niManager.WmiRunning;
                    // Without WMI, neither smart nor SAP mode is tried; the engine goes straight
                    // to WlanReady with cause WmiDisabled.
                    if (false == bUseVWifi)
                    {
                        Transition(StateID.WlanReady, StateTransitionCause.WmiDisabled);
                        return;
                    }

                    //---------------------------------------------
                    //如果是智能模式
                    //---------------------------------------------
                    if (userGroupMode == (int)HOTSPOT_MODE.MODE_SMART)
                    {
                        //如果网卡可用，直接进入无线就绪态
                        if (niManager.WifiStatus == DmNiStatus.NORMAL ||
                            (niManager.WifiStatus == DmNiStatus.DISCONNECTED && niManager.EthernetStatus == DmNiStatus.NORMAL))
                        {
                            // 如果连接着的无线网卡的ssid是可接受的，则认为是 热点，直接创建组进入可创建热点状态
                            string ssid = VirtualWifi.GetConnectedHotspot();
                            // Wi-Fi DISCONNECTED with Ethernet NORMAL also enters this branch.
                            // Unless the reported SSID is accepted, the result is AllStarting.
                            if (SSIDTranslator.IsSsidAcceptable(ssid))
                            {
                                Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
                                return;
                            }
                            else
                            {
                                Transition(StateID.AllStarting, StateTransitionCause.EngineStart);
                                return;
                            }
                        }
                        else if (niManager.EthernetStatus == DmNiStatus.NORMAL)
                        {
                                // This is reached only with Wi-Fi not NORMAL. Ethernet up with
                                // Wi-Fi in transition or disabled gives WlanReady; other Wi-Fi
                                // statuses fall through to the checks below.
                                if ((niManager.WifiStatus == DmNiStatus.TRANSITION ||
                                niManager.WifiStatus == DmNiStatus.DISABLED))
                                {
                                    Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
                                    return;
                                }
                        }

                        //如果有线不可用 无线处于启用状态 
                        if (niManager.WifiStatus == DmNiStatus.DISCONNECTED && niManager.EthernetStatus != DmNiStatus.NORMAL)
                        {
                            Transition(StateID.HotSpotStarting, StateTransitionCause.EngineStart);
                            return;
                        }

                        // Every smart-mode combination not handled above ends here. For example,
                        // Wi-Fi DISABLED with Ethernet not NORMAL gives Failed with cause
                        // AllFailed.
                        Transition(StateID.Failed, StateTransitionCause.AllFailed);
                        return;
                    }
                    //---------------------------------------------
                    //如果使用wifi热点模式
                    //---------------------------------------------
                    else if (userGroupMode == (int)HOTSPOT_MODE.MODE_WIFI_SAP)
                    {
                        //如果无线网卡可用或未连接，尝试启动热点
                        if (niManager.WifiStatus == DmNiStatus.DISCONNECTED ||
                            niManager.WifiStatus == DmNiStatus.NORMAL)
                        {
                            // A card connected to an unacceptable SSID still tries to start the
                            // hotspot, the same as a disconnected card.
                            if (niManager.WifiStatus == DmNiStatus.NORMAL)
                            {
                                // 如果连接着的无线网卡的ssid是可接受的，则认为是 热点，直接创建组进入可创建热点状态
                                string ssid = VirtualWifi.GetConnectedHotspot();
                                if (SSIDTranslator.IsSsidAcceptable(ssid))
                                {
                                    Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
                                }
                                else
                                {
                                    Transition(StateID.HotSpotStarting, StateTransitionCause.EngineStart);
                                }
                            }                            
                            else
                            {
                                Transition(StateID.HotSpotStarting, StateTransitionCause.EngineStart);
                            }
                            return;
                        }
                        else
                        {
                            // In SAP mode any Wi-Fi status other than NORMAL or DISCONNECTED
                            // fails, whatever Ethernet's status.
                            Transition(StateID.Failed, StateTransitionCause.StartHotspotFailed);
                            return;
                        }
                    }
                }
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            // 保存连接信息
            RecoveryPoint.Instance.SaveConnectionStatus();
            // The repair runs before HandleEngineStart, so the interface status is read after it.
            // The event call is not awaited, so the repair does not wait for it.
            if (cause == StateTransitionCause.NetworkRepair)
            {
                ApiClient.EventApi.AddEventAsync(2110, "one key rescue");
                NetworkManager.Instance.AutoRepair();
            }
            HandleEngineStart();
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // The user list is cleared before base.Entry, so no members from an earlier session
            // remain once this state starts.
            DmUserHandleManager.Instance.Clear();
            base.Entry(cause, var);
        }
    }
}
