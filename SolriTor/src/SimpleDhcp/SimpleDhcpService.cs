/*
 * Runs the DHCP service on a background worker. Listener binds a UDP socket to the host address at
 * the DHCP server port, receives datagrams, passes each to DhcpProtocol.Process and sends back the
 * encoded reply. The setter methods fill the protocol's configuration, and SetHost must run before
 * Start because CreateListener binds to _localIp. Start also starts the lease recycle timer. Stop
 * halts the timer and closes the socket, which is what actually ends the blocked receive loop.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

namespace SolriTor.SimpleDhcp
{
    class SimpleDhcpService
    {

        /// <summary>
        /// Static, so every instance shares one worker; each constructor adds its own Listener to
        /// its DoWork.
        /// </summary>
        static BackgroundWorker _service = new BackgroundWorker();
        protected IPAddress _localIp;
        private UdpClient _udpListener = null;

        
        DhcpProtocol _protocol = new DhcpProtocol();
       
        public SimpleDhcpService()
        {
            _service.DoWork += new DoWorkEventHandler(Listener);
            _service.WorkerSupportsCancellation = true;
            // Recycle passes run on the timer's thread alongside the receive loop; DhcpProtocol's
            // lock keeps them apart.
            _protocol.RecycleTimer.Interval = DhcpConfigure.DEFAULT_RECYCLE_INTERVAL;
            _protocol.RecycleTimer.Elapsed += ElapsedEventHandler;
        }

        public void ElapsedEventHandler(object sender, System.Timers.ElapsedEventArgs e)
        {
            Logger.Instance.Info("Recycle timer elapsed.");
            _protocol.Recycle(e.SignalTime);
        }

        public void Start()
        {
            try
            {
                // A second Start while the worker is busy does nothing, so the timer is not
                // restarted either.
                if (!_service.IsBusy)
                {
                    _service.RunWorkerAsync();
                    _protocol.RecycleTimer.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleDhcpService service Start Error: " + e.Message);
            }
        }

        public void Stop()
        {
            try
            {
                _protocol.RecycleTimer.Stop();
                if (_service.IsBusy)
                {
                    // CancelAsync only sets a flag the loop checks between packets. Closing the
                    // socket makes the pending Receive throw, which ends the loop.
                    _service.CancelAsync();
                    CloseListener();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleDhcpService Stop Error: " + e.Message);
            }

            Logger.Instance.Info("SimpleDhcpService Stopped. ");
        }

        public void CleanDns()
        {
            _protocol.Config.CleanDns();
        }

        public void AddDns(string ip)
        {
            _protocol.Config.AddDns(ip);
        }

        public void SetSubnetMask(string ip)
        {
            _protocol.Config.SetSubnetMask(ip);
        }

        public void SetHost(string ip)
        {
            _localIp = IPAddress.Parse(ip);
            _protocol.Config.SetHost(ip);
        }

        
        /// <summary>
        /// Up to 20 attempts two seconds apart, about 40 s in all, for when the address or port is
        /// not yet usable.
        /// </summary>
        protected bool CreateListener()
        {
            int maxTrial = 20;
            while (maxTrial-- > 0)
            {
                try
                {
                    _udpListener = new UdpClient(new IPEndPoint(_localIp, Constants.DHCP_SERVER_PORT));
                    Logger.Instance.Info("udpListener created. ");
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("UdpClient create error: " + e.Message);
                    Thread.Sleep(2000);
                    _udpListener = null;
                }
            }
            return false;
        }

        protected void Listener(object sender, DoWorkEventArgs e)
        {
            var endPoint = new IPEndPoint(IPAddress.Any, 0);
            Byte[] data = null;

            if (!CreateListener())
            {
                Logger.Instance.Info("SimpleDhcpService Start Failed. ");
                return;
            }

            Logger.Instance.Info("SimpleDhcpService Started. ");

            while (true)
            {
                if (_service.CancellationPending)
                {
                    Logger.Instance.Info("SimpleDhcpService main loop exited. ");
                    break;
                }

                try
                {
                    // Fills endPoint with the sender's address and port.
                    data = _udpListener.Receive(ref endPoint);

                    DhcpPacket opacket = _protocol.Process(data);
                    if (opacket != null)
                    {
                        Logger.Instance.Info(
                                String.Format("send dhcp packet: {0}",
                                opacket.ToString()));

                        var constructor = new DhcpConstructor(opacket);
                        var out_bytes = constructor.Construct();
                        if (out_bytes == null)
                        {
                            continue;
                        }

                        // A sender at Constants.IP_NONE has no address to reply to, so the reply
                        // is broadcast to the sender's port.
                        if (endPoint.Address.Equals(Constants.IP_NONE))
                        {
                           
                            _udpListener.Send(out_bytes, out_bytes.Length, new IPEndPoint(IPAddress.Broadcast, endPoint.Port));
                        }
                        else
                        {                           
                            _udpListener.Send(out_bytes, out_bytes.Length, endPoint);
                        }
                    }
                }
                catch (SocketException ce)
                {
                    // Socket errors, including the one caused by Stop closing the socket, end the
                    // loop; other errors skip just that datagram.
                    Logger.Instance.Error("SimpleDhcp main loop exit, SocketException: " + ce.Message);
                    break;
                }
                catch (ObjectDisposedException oe)
                {
                    Logger.Instance.Error("SimpleDhcp main loop exit, ObjectDisposedException: " + oe.Message);
                    break;
                }
                catch (Exception ee)
                {
                    Logger.Instance.Error("SimpleDhcp main loop unknown error: " + ee.Message);
                    continue;
                }
            }

            // After Stop this finds the listener already null and does nothing.
            CloseListener();
        }

        private void CloseListener()
        {
            try
            {
                if (_udpListener != null)
                {
                    _udpListener.Close();
                    _udpListener = null;
                    Logger.Instance.Info("udpListener closed. ");
                }
            }
            catch (Exception ee)
            {
                Logger.Instance.Error("udpListener close error: " + ee.Message);
            }
        }

    }
}
