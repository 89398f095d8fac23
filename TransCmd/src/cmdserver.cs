/*
 * Runs a UDP command endpoint on the loopback address. A single CmdServer binds a port, 12345
 * unless CreateInstance sets another, and a BackgroundWorker loop receives datagrams. Each one is
 * decoded as UTF-8 and its text goes both to TransCmdManager's CmdEventCenter and to this class's
 * own OnCmdEvent. Outgoing commands leave through cmdsend from the same bound socket, so peers see
 * them coming from the listening port. Binding happens in the constructor via Init, while start
 * only runs the worker. Errors are logged rather than thrown.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Net;
using loggers;

namespace TransCmd
{
    public class CmdServer
    {
        /// <summary>
        /// Shared instance, either created lazily by Instance or replaced outright by
        /// CreateInstance.
        /// </summary>
        private static CmdServer instance;

        public delegate void CmdEvent(string msg);

        /// <summary>
        /// Raised on the worker thread with the received text of each command.
        /// </summary>
        public event CmdEvent OnCmdEvent;

        private CmdServer(int port)
        {
            m_port = port;

            Init();
        }

        public static CmdServer Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (m_singltonHelper)
                    {
                        // The second check inside the lock stops two racing threads from each
                        // constructing a server and binding the port twice.
                        if (instance == null)
                        {
                            instance = new CmdServer(12345);
                        }
                    }
                }

                return instance;
            }
        }

        public static void CreateInstance(int port)
        {
            // This replaces any existing instance without taking the lock. A previous server's
            // socket is not closed here, so its port stays bound.
            instance = new CmdServer(port);
        }

        
        int m_port { set; get; }

        IPEndPoint m_serveripport { set; get; }

        UdpClient m_cmdserver { set; get; }

        BackgroundWorker m_serverwoker { set; get; }

        public void start()
        {
            try
            {
                // After stop (or a failed bind) the socket is null: bind it again first.
                if (m_cmdserver == null)
                {
                    Init();
                }
                // RunWorkerAsync throws InvalidOperationException if the worker is still busy, for
                // example when start is called twice without stop. The catch below logs that case.
                m_serverwoker.RunWorkerAsync();

                loger.Instance.Info("cmd server start!");
            }
            catch (System.Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        public void stop()
        {
            try
            {          
                // Closing the socket makes the worker's pending Receive throw. With m_cmdserver
                // then null, the loop condition ends the worker. CancelAsync only sets the flag
                // that is checked between receives.
                m_cmdserver.Close();
                m_cmdserver = null;
                m_serverwoker.CancelAsync();

                loger.Instance.Info("cmd server stop!");

            }
            catch (System.Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        private void Init()
        {
            try
            {
                // Loopback only, so datagrams from other machines never reach this socket.
                m_serveripport = new IPEndPoint(IPAddress.Loopback, m_port);
                m_cmdserver = new System.Net.Sockets.UdpClient(m_serveripport);

                //建立server线程
                m_serverwoker = new BackgroundWorker();
                m_serverwoker.WorkerSupportsCancellation = true;
                m_serverwoker.DoWork += new DoWorkEventHandler(m_serverwoker_DoWork);

                loger.Instance.Info(string.Format("cmd work init done, port: {0}", m_port ));
            }
            catch (Exception ex)
            {
                // If the port is taken this only logs, leaving m_cmdserver null: a later start
                // tries to bind again, and send fails inside its own catch block.
                loger.Instance.Error(ex.Message);
            }
        }

        void m_serverwoker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Receive overwrites this local with each sender's endpoint, while the field
                // itself stays unchanged.
                IPEndPoint anyIP = m_serveripport;

                // Ends when cancelled, or at once when no socket is bound.
                while (!m_serverwoker.CancellationPending && m_cmdserver != null)
                {
                    try
                    {
                        byte[] bytes = m_cmdserver.Receive(ref anyIP);


                        string strbuffer = System.Text.Encoding.UTF8.GetString(bytes);
                        CmdEventArgs ea = new CmdEventArgs();
                        ea.msg = strbuffer;
                        // The manager's event center is raised before OnCmdEvent, both
                        // synchronously on this worker thread, so a slow handler delays the next
                        // receive.
                        TransCmdManager.Instance.m_serverevent.OnCmdEvent(ea);
                        OnCmdEvent?.Invoke(strbuffer);

                        loger.Instance.Debug(string.Format("cmd recv : {0}", strbuffer));
                    }
                    catch (SocketException se)
                    {
                        string strstack = string.Format("{0} - {1} - {2}", se.ErrorCode, se.SocketErrorCode, se.Message);

                        // On Windows, a send to a local port with nobody listening makes a later
                        // Receive fail with ConnectionReset. That case is skipped without logging.
                        if (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset)
                        {
                            continue;
                        }

                        loger.Instance.Error(strstack);
                    }
                    catch (System.Exception ex)
                    {
                        loger.Instance.Error(ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        public void SendCmdToRemote(int port, TransCmdType type, string info)
        {
            // Goes through the manager, which wraps the text as JSON and then calls the
            // singleton's cmdsend.
            TransCmdManager.Instance.SendCmdToRemote(port, type, info);
        }

        public void cmdsend(int remoteport, string strsendbuff)
        {
            try
            {
                //发送数据包
                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(strsendbuff.ToCharArray());
                // The destination is always this machine; only the port varies.
                IPEndPoint clientip = new IPEndPoint(IPAddress.Parse("127.0.0.1"), remoteport);
                m_cmdserver.Send(bytes, bytes.Length, clientip);

                loger.Instance.Info(string.Format("cmd send to {0} : {1}", remoteport, strsendbuff));
            }
            catch (System.Exception ex)
            {
                loger.Instance.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Lock for Instance. As a static initializer, it exists before any call to Instance.
        /// </summary>
        private static readonly object m_singltonHelper = new object();

    }

}
