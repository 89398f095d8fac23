/*
 * Lists the network events used in the SolriTor namespace: connection state changes, adapter
 * additions and removals, and commands to turn ICS and monitoring on or off.
 */
using SolreTix;
using System.Management;
using System.Net.Sockets;
using Microsoft.Win32;

namespace SolriTor
{
    public enum NetworkEvent
    {
        NONE,
        DISCONNECT,
        CONNECTED,
        CONNECTEDTOINTERNET,
        ADDED,
        DELETED,
        PROPERTY_CHANGE_CONNECTION,
        DETECT,
        //手动添加自定义的事件
        OPEN_ICS,
        CLOSE_ICS,
        START_MONITOR,
        STOP_MONITOR
    }
}
