/*
 * Wraps one process-wide SimpleDhcpService behind static start, stop and reconfigure calls, and
 * opens or closes the matching Windows Firewall rules through FirewallManager. DhcpConfig carries
 * the addresses; StartService and ChangeConfig copy its host, subnet mask and DNS list onto the
 * service, clearing the old DNS entries first so repeated calls do not add to them. A static flag
 * records whether Start was called, so a second StartService or StopService in a row skips the
 * service call.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Net;
using SolriTor.SimpleDhcp;

namespace SolriTor
{
    public class DhcpConfig
    {
        public string listenon;             //DHCP service listen on this ip: 192.168.137.1
        public string router;               //Host ip, usually same with listenon: 192.168.137.1
        public string subnetMask;           //subnetMask: 255.255.255.0
        public List<IPAddress> dnsServer;   //DNS server ip: 192.168.137.1, 8.8.8.8
        public string range;                //range for allocate ip:   192.168.137.11-192.168.137.254
        public string logLevel;             //we recommand you set this value to Minute

        public DhcpConfig()
        {
            listenon = "192.168.137.1";
            router = "192.168.137.1";
            subnetMask = "255.255.255.0";
            dnsServer = new List<IPAddress>();
            dnsServer.Add(IPAddress.Parse("192.168.137.1"));
            dnsServer.Add(IPAddress.Parse("8.8.8.8"));
            range = "192.168.137.11-192.168.137.254";
            logLevel = "ALL";
        }
    }

    internal class DhcpService
    {
        static SimpleDhcpService _service = new SimpleDhcpService();
        static bool _bRunning = false;

        public static bool IsRunning()
        {
            return _bRunning;
        }

        public static bool StartService(DhcpConfig config)
        {
            // Settings are applied only when the service is not yet running; otherwise the given
            // config is ignored and true is still returned.
            if (!_bRunning)
            {
                _service.CleanDns();
                _service.SetHost(config.listenon);
                _service.SetSubnetMask(config.subnetMask);
                foreach (IPAddress ipaddr in config.dnsServer)
                {
                    _service.AddDns(ipaddr.ToString());
                }
                _service.Start();
            }
            _bRunning = true;
            return true;
        }

        public static bool StopService()
        {
            if (_bRunning)
            {
                _service.Stop();
            }
            _bRunning = false;
            return true;
        }

        public static bool OpenDHCPPorts()
        {
            // Removing every prefixed rule before adding means each call starts from a rule set
            // with no leftovers from an earlier run.
            var fwManager = new FirewallManager();
            // fix bug 1220, and add 21346
            fwManager.Clear();
            fwManager.OpenApp();
            fwManager.OpenPorts();
            return true;
        }

        public static bool CloseDHCPPorts()
        {
            var fwManager = new FirewallManager();
            fwManager.CloseApp();
            fwManager.ClosePorts();
            fwManager.Clear();
            return true;
        }

        public static bool ChangeConfig(DhcpConfig config)
        {
            // The new settings go onto the service object without stopping or restarting it.
            _service.CleanDns();
            _service.SetHost(config.listenon);
            _service.SetSubnetMask(config.subnetMask);
            foreach (IPAddress ipaddr in config.dnsServer)
            {
                _service.AddDns(ipaddr.ToString());
            }
            return true;
        }

    }
}
