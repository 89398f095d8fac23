/*
 * Internal enum of three address states: free, offering and allocated.
 */
using System.Timers;
using System.Net.Sockets;

namespace SolriTor.SimpleDhcp
{
    enum IPState
	{
        FREE,
        OFFERING,
        ALLOCATED
	}
}
