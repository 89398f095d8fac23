/*
 * Defines the command codes and the JSON envelope exchanged with other local processes. It also
 * defines a second singleton, TransCmdManager, that fronts CmdServer by starting and stopping it,
 * formatting outgoing commands, and owning the CmdEventCenter that the server's worker raises for
 * each received datagram. Creating the manager through CreateInstance also creates the server on
 * the given port.
 */
using System;
using loggers;
using Newtonsoft.Json.Linq;

namespace TransCmd
{
    public enum TransCmdType
    {
        changelang,
        location,
        forceclose,
        sizechange,
        topmost,

        /// <summary>
        /// The aliases share the values of the short names: changelang 0, location 1, forceclose 2,
        /// sizechange 3, topmost 4. Server is also 2, the same as CMDTYPE_EXIT.
        /// </summary>
        CMDTYPE_SET_LANGUAGE = changelang,
        CMDTYPE_SET_POSITION = location,
        CMDTYPE_EXIT = forceclose,
        CMDTYPE_SET_VISIBLE = sizechange,
        CMDTYPE_SET_TOPMOST = topmost,
        Server = forceclose
    }

    public class TransCmdManager
    {
        private static TransCmdManager instance;
        private static readonly object m_singltonHelper = new object();

        private TransCmdManager(int port)
        {
            // Constructing the manager this way replaces the CmdServer singleton and binds the
            // given port immediately.
            CmdServer.CreateInstance(port);
        }

        private TransCmdManager()
        {
        }

        public static TransCmdManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (m_singltonHelper)
                    {
                        if (instance == null)
                        {
                            // Without CreateInstance the manager uses the CmdServer singleton,
                            // which binds the default port on first use.
                            instance = new TransCmdManager();
                           
                        }
                    }
                }

                return instance;
            }
        }

        public static void CreateInstance(int port)
        {
            // Call before the first CmdServer.Instance use, otherwise the default-port server is
            // already bound and this binds a second one on the given port.
            instance = new TransCmdManager(port);
        }

        /// <summary>
        /// Subscribers attach here to receive every incoming command, raised from the server's
        /// worker thread.
        /// </summary>
        public CmdEventCenter m_serverevent = new CmdEventCenter();


        /// <summary>
        /// 开启cmd服务器
        /// </summary>
        public void StartCmdServer()
        {
           CmdServer.Instance.start();
        }

        /// <summary>
        /// 关闭cmd服务器
        /// </summary>
        public void StopCmdServer()
        {
           CmdServer.Instance.stop();
        }

        /// <summary>
        /// 向remote端口发送cmd指令
        /// </summary>
        public void SendCmdToRemote(int port,TransCmdType type, string info)
        {
            try
            {
                //{"type":TransCmdType, "data":"content"}
                JObject trans = new JObject();
                // The type goes out as its integer. With CMDTYPE_SET_POSITION and info "10,20",
                // the text sent is an indented JSON object with type 1 and data "10,20".
                trans["type"] = (int)type;
                trans["data"] = info;
                // Any failure inside cmdsend is logged there, so this catch only sees errors from
                // building the JSON.
                CmdServer.Instance.cmdsend(port, trans.ToString());
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }


    }

    public class CmdEventArgs:EventArgs
    {
        public string msg { set; get; }
    }

    public class CmdEventCenter
    {
        /// <summary>
        /// Because of the empty delegate initializer, raising the event with no subscribers does
        /// nothing instead of failing.
        /// </summary>
        public event EventHandler<CmdEventArgs> CmdEvent=delegate{};

        public void OnCmdEvent(CmdEventArgs e)
        {
            if (CmdEvent is object)
            {
                CmdEvent(this, e);
            }
        }

    }
}
