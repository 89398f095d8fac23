using System;
using System.CodeDom;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.ServiceProcess;

namespace SolriTor
{
    public class CmdClient
    {
        /// <summary>
        /// Codes returned by ExecuteCmd and by the wrappers built on it. OK, TIMEOUT and ERR
        /// describe the exchange itself, INVALID and FAILED describe the reply's content, and
        /// NO_SERVICE means the service check failed.
        /// </summary>
        public const int CMD_RESULT_OK = 0;
        public const int CMD_RESULT_TIMEOUT = 1;
        public const int CMD_RESULT_ERR = 2;
        public const int CMD_RESULT_INVALID = 3;
        public const int CMD_RESULT_FAILED = 4;
        public const int CMD_RESULT_NO_SERVICE = 5;
        public const int CMD_RESULT_OPPONENT_RUNNING = 6;
        /// <summary>
        /// Returned only by StartHotspot, when the server answers with RESULT_ERR_FAILED_TO_START.
        /// </summary>
        public const int CMD_RESULT_AP_START_FAILED = 7;

        /// <summary>
        /// Wait limits in milliseconds: ExecuteCmd waits up to 60 s for a full reply, while
        /// ExecuteCmdNoResult waits up to 10 s just for the send.
        /// </summary>
        const int CMD_TIMEOUT = 60000;
        private const int CMD_TIMEOUT_NO_RESULT = 10000;

        /// <summary>
        /// Sub-codes the server puts under SUB_CODE for ICS commands; OpenICS, CloseICS and
        /// QueryIcsStatus hand them to the caller unchanged.
        /// </summary>
        public const int ICS_OPEN = 0;
        public const int ICS_CLOSE = 1;
        public const int ICS_OPENING = 2;
        public const int ICS_CLOSING = 3;
        public const int ICS_FAILED_COMMON = 4;
        public const int ICS_FAILED_NO_PUBLIC = 5;
        public const int ICS_FAILED_NO_PRIVATE = 6;
        public const int ICS_FAILED_NO_CONNECTION = 7;
        public const int ICS_NORMAL = 8;

        /// <summary>
        /// Negative values are set on this side, not by the server; ICS_FAILED_CLIENT is what the
        /// ICS methods report when no usable reply was read.
        /// </summary>
        public const int ICS_FAILED_CLIENT = -1;
        public const int ICS_FAILED_NO_INTERNET = -2;
        public const int ICS_FAILED_NO_HOTSPOT = -3;

        // States that IcsController keeps and QueryIcsStatus reports.
        public const int ICS_OPENED = ICS_OPEN;
        public const int ICS_CLOSED = ICS_CLOSE;
        public const int ICS_OPEN_FAILED = ICS_FAILED_COMMON;
        public const int ICS_NO_INTERNET = ICS_FAILED_NO_PUBLIC;
        public const int ICS_NOT_SHARING = 9;
        public const int ICS_OCCUPIED = 10;

        /// <summary>
        /// Shared by SendCmd and SendCmdNoResult. SendCmdNoResult closes it after each send, so
        /// afterwards this instance reports Connected as false and Instance replaces it.
        /// </summary>
        TcpClient client;
        IPEndPoint point;

        static CmdClient instance = null;
        /// <summary>
        /// Hands out the cached object only while its socket is still connected; otherwise it
        /// builds and connects a new one under a lock on the type. If connecting fails, the
        /// returned object is unconnected and the next access tries again. Because a new object can
        /// replace the old, the lock(this) in ExecuteCmd only orders exchanges made through the
        /// same object.
        /// </summary>
        public static CmdClient Instance
        {
            get
            {
                lock (typeof(CmdClient))
                {
                    if (instance != null && instance.client != null && instance.client.Connected)
                    {
                        return instance;
                    }
                    else
                    {
                        instance = new CmdClient();
                        instance.CreateConnection();
                        return instance;
                    }
                }
            }

        }

        /// <summary>
        /// Only fixes the endpoint; nothing connects until CreateConnection or a send runs.
        /// </summary>
        public CmdClient()
        {
            IPAddress ip = IPAddress.Parse("127.0.0.1");
            point = new IPEndPoint(ip, CmdServer.SERVICE_PORT);
        }

        public bool Connected
        {
            get
            {
                if (client != null && client.Connected)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Sets the receive buffer to one packet before connecting. A failed connect is only
        /// logged, so the caller gets an object whose Connected is false rather than an exception.
        /// </summary>
        public void CreateConnection()
        {

            try
            {
                client = new TcpClient();
                client.ReceiveBufferSize = CmdServer.PKT_LEN;
                client.Connect(point);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
                Logger.Instance.Error("can't connect to SolriTor");
            }
        }

        /// <summary>
        /// Closes the underlying socket and drops the TcpClient, so Connected becomes false and a
        /// later Instance access reconnects.
        /// </summary>
        public void CloseConnection()
        {
            if (client.Client != null)
            {
                client.Client.Close();

                client = null;
            }
        }

        /// <summary>
        /// Fire-and-forget variant: it returns after the send finishes or after 10 s, whichever
        /// comes first, and reports nothing to the caller.
        /// </summary>
        public void ExecuteCmdNoResult(JObject cmd)
        {
            ServiceController controller;
            try
            {
                controller = new ServiceController("SolriTor");
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    Logger.Instance.Debug("SolriTor not running");
                    return;
                }
            }
            catch
            {
                // Any failure while querying the service, for example when it is not installed,
                // skips the command without logging.
                return;
            }

            ManualResetEvent ev = new ManualResetEvent(false);
            ev.Reset();

            // Stays true unless the worker finishes inside the wait. After a timeout the worker is
            // not stopped and may still send later.
            bool timeouted = true;

            ThreadPool.QueueUserWorkItem((state) =>
            {
                lock (this)
                {
                    SendCmdNoResult(cmd);
                }
                timeouted = false;
                ev.Set();
            });

            ev.WaitOne(CMD_TIMEOUT_NO_RESULT, false);
            if (timeouted)
            {
                Logger.Instance.Error("ExecuteCmdNoResult() timeout");
            }
        }

        /// <summary>
        /// Execut commands
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="result">json string result</param>
        /// <returns></returns>
        public int ExecuteCmd(JObject cmd, out JObject result)
        {
            result = null;

            ServiceController controller;
            try
            {
                controller = new ServiceController("SolriTor");
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    Logger.Instance.Debug("SolriTor not running");
                    return CmdClient.CMD_RESULT_NO_SERVICE;
                }
            }
            catch
            {
                // Failing to query the service is reported the same way as a service that is not
                // running.
                return CmdClient.CMD_RESULT_NO_SERVICE;
            }

            int cmdResultCode = CmdClient.CMD_RESULT_OK;
            
            ManualResetEvent ev = new ManualResetEvent(false);
            ev.Reset();

            JObject output = null;
            bool cmdResult = false;
            bool timeouted = true;

            // The worker writes output, cmdResult and timeouted through the closure; the caller
            // reads them after WaitOne returns or times out.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // One exchange at a time on the shared stream, so a late reply to a timed-out
                // command is read by that command's worker, not by the next one.
                bool ret;
                lock (this)
                {
                    ret = SendCmd(cmd, out output);
                }
                cmdResult = ret;
                timeouted = false;
                ev.Set();
            });

            ev.WaitOne(CMD_TIMEOUT, false);
            // Worked cases: a reply parsed in time leaves cmdResult true, giving OK. A worker that
            // returns false in time gives ERR. A wait that expires first leaves timeouted true,
            // giving TIMEOUT with output still null.
            if (cmdResult == false)
            {
                if (timeouted)
                    cmdResultCode = CmdClient.CMD_RESULT_TIMEOUT;
                else
                    cmdResultCode = CmdClient.CMD_RESULT_ERR;
            }

            // On ERR this may still hold whatever SendCmd produced. Callers only read it after an
            // OK code.
            result = output;

            return cmdResultCode;
        }

        private void SendCmdNoResult(JObject cmd)
        {
            try
            {
                if (!client.Connected)
                {
                    client.Connect(point);
                }

                // Marks the command so the server sends no reply. This modifies the caller's
                // JObject, and Add throws if the key is already there, for example when the same
                // object is sent twice; that exception is logged and the connection still closed.
                cmd.Add(CmdServer.CMD_NO_RESULT, 1);

                Logger.Instance.Debug("SendCmdNoResult() " + cmd.ToString());

                Byte[] bytes = null;
                CmdServer.JObjectToBytes(cmd, out bytes);

                NetworkStream nstream = client.GetStream();
                // Always writes a full PKT_LEN block, so the buffer from JObjectToBytes must be at
                // least that long.
                nstream.Write(bytes, 0, CmdServer.PKT_LEN);
                nstream.Flush();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }
            finally
            {
                // Runs whether or not the send worked, which ends this connection after every
                // no-result command.
                client.Close();
            }
        }

        private bool SendCmd(JObject cmd, out JObject result)
        {
            // A copy is logged with the password replaced by asterisks; the unmasked cmd is what
            // goes on the wire.
            var loggedCmd = (JObject)cmd.DeepClone();
            if (loggedCmd[CmdServer.PASS_KEY] != null)
                loggedCmd[CmdServer.PASS_KEY] = "***";
            Logger.Instance.Debug("SendCmd() " + loggedCmd.ToString());
            try
            {
                if (!client.Connected)
                {
                    client.Connect(point);
                }

                Byte[] bytes = null;
                CmdServer.JObjectToBytes(cmd, out bytes);

                NetworkStream nstream = client.GetStream();
                nstream.Write(bytes, 0, CmdServer.PKT_LEN);
                nstream.Flush();

                // The reply is likewise one fixed block of PKT_LEN bytes.
                bytes = new byte[CmdServer.PKT_LEN];
                // The block may come in several reads; a short one would leave its rest to be
                // taken for the next reply.
                int read = 0;
                int n;
                // Example: a block arriving as 600 bytes and then the rest takes two passes. If
                // the peer closes early, Read returns 0 and the loop stops, leaving the tail
                // zeroed for BytesToJObject to judge.
                while (read < CmdServer.PKT_LEN && (n = nstream.Read(bytes, read, CmdServer.PKT_LEN - read)) > 0)
                {
                    read += n;
                }

                var ret = CmdServer.BytesToJObject(bytes, out result);
                if (ret == true)
                    Logger.Instance.Debug("Receive result " + result.ToString());
                else
                {
                    Logger.Instance.Debug("Receive result error");

                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any socket or parse exception becomes a false return with a null result, which
                // ExecuteCmd reports as ERR.
                Logger.Instance.Error(e.Message);
                result = null;
            }
            return false;
        }

        public int StopHotspot()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_STOP_HOTSPOT);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            // A reply without RESULT_KEY is treated as malformed rather than as success or
            // failure.
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }
            int cmdResult = Int32.Parse(tokenResult.ToString());
            // Only RESULT_ERR counts as failure here; any other value is success.
            if (cmdResult == CmdServer.RESULT_ERR)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }
        public void StopHotspotNoResult()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_STOP_HOTSPOT);

            ExecuteCmdNoResult(cmd);
        }

        public int StartHotspot(string ssid, string key, ref HostednetworkInfo info)
        {
            // The SSID is stored before sending, so the caller's info holds it even when the start
            // fails.
            info.Ssid = ssid;

            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_START_HOTSPOT);
            cmd.Add(CmdServer.SSID_KEY, ssid);
            // The key travels in clear inside the packet; only the log copy in SendCmd is masked.
            cmd.Add(CmdServer.PASS_KEY, key);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }
            int cmdResult = (int)tokenResult;
            // RESULT_ERR and RESULT_ERR_FAILED_TO_START map to separate codes; every other value
            // is success.
            if (cmdResult == CmdServer.RESULT_ERR)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }
            else if (cmdResult == CmdServer.RESULT_ERR_FAILED_TO_START)
            {
                return CmdClient.CMD_RESULT_AP_START_FAILED;
            }

            // A reply missing these keys leaves Mac or Name null rather than failing.
            info.Mac = (string)result[CmdServer.MAC_KEY];
            info.Name = (string)result[CmdServer.INTERFACE_NAME_KEY];

            return CMD_RESULT_OK;
        }

        public int OpenICS(out int code)
        {
            code = ICS_FAILED_CLIENT;
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_OPEN_ICS);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }

            // The sub-code is copied out before the result is checked, so a failed open still
            // tells the caller why.
            code = (int)result[CmdServer.SUB_CODE];

            int cmdResult = (int)tokenResult;
            // Stricter than the hotspot commands: anything other than RESULT_OK is failure.
            if (cmdResult != CmdServer.RESULT_OK)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }

        public int CloseICS(out int code)
        {
            code = ICS_FAILED_CLIENT;
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_CLOSE_ICS);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }

            // As in OpenICS, the server's sub-code reaches the caller even when the close failed.
            code = (int)result[CmdServer.SUB_CODE];

            int cmdResult = (int)tokenResult;
            if (cmdResult != CmdServer.RESULT_OK)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }

        /// <summary>
        /// Unlike the other commands, this calls SendCmd directly. There is no service check, no
        /// lock and no timeout, so it blocks until a reply arrives or an exception is thrown. Only
        /// RESULT_ERR or a missing RESULT_KEY count as failure.
        /// </summary>
        public bool InstallUpdate(string path)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_INSTALL_UPDATE);
            cmd.Add(CmdServer.UPDATE_PKG_PATH, path);

            JObject result = null;
            bool ret = SendCmd(cmd, out result);
            if (!ret)
            {
                return false;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return false;
            }
            int cmdResult = Int32.Parse(tokenResult.ToString());
            if (cmdResult == CmdServer.RESULT_ERR)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True for any reply read within the timeout; the RESULT_KEY value is not inspected.
        /// </summary>
        public bool SetStaticIp(string ip, string adapterName)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_SET_STATIC_IP);
            cmd.Add(CmdServer.INTERFACE_NAME_KEY, adapterName);
            cmd.Add(CmdServer.IP_ADDRESS, ip);

            JObject result;
            int ret = ExecuteCmd(cmd, out result);
            if (ret == CMD_RESULT_OK)
            {
                return true;
            }
            return false;
        }
        public void SetDynamicIpNoResult(string adapterName)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_SET_DYNAMIC_IP);
            cmd.Add(CmdServer.INTERFACE_NAME_KEY, adapterName);

            ExecuteCmdNoResult(cmd);
        }

        /// <summary>
        /// no response
        /// </summary>
        /// <param name="adapterName"></param>
        /// <param name="op"></param>
        /// <param name="value"></param>
        public void SetWlanIntf(string adapterName, int op, int value)
        {
            // op and value are passed through as OP_CODE and OP_DATA without interpretation here.
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_SET_WLAN_INTF);
            cmd.Add(CmdServer.INTERFACE_NAME_KEY, adapterName);
            cmd.Add(CmdServer.OP_CODE, op);
            cmd.Add(CmdServer.OP_DATA, value);

            ExecuteCmdNoResult(cmd);
        }

        /// <summary>
        /// StopMonitor and AutoRepair below follow the same steps: a missing RESULT_KEY gives
        /// INVALID, RESULT_ERR gives FAILED, and any other value gives OK.
        /// </summary>
        public int StartMonitor()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_START_MONITOR);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }
            int cmdResult = (int)tokenResult;
            if (cmdResult == CmdServer.RESULT_ERR)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }

        public int StopMonitor()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_STOP_MONITOR);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }
            int cmdResult = (int)tokenResult;
            if (cmdResult == CmdServer.RESULT_ERR)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }

        public int AutoRepair()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_AUTO_REPAIR);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return CmdClient.CMD_RESULT_INVALID;
            }
            int cmdResult = (int)tokenResult;
            if (cmdResult == CmdServer.RESULT_ERR)
            {
                return CmdClient.CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }

        /// <summary>
        /// Returns a single ICS state rather than a CMD_RESULT code. A failed exchange or a reply
        /// without RESULT_KEY gives ICS_FAILED_CLIENT (-1). Otherwise it returns the SUB_CODE value
        /// whatever RESULT_KEY says.
        /// </summary>
        public int QueryIcsStatus()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_QUERY_ICS_STATUS);

            JObject result = null;
            int code = CmdClient.ICS_FAILED_CLIENT;
            int ret = ExecuteCmd(cmd, out result);
            if (ret != CMD_RESULT_OK)
            {
                return code;
            }

            JToken tokenResult = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out tokenResult))
            {
                return code;
            }

            code = (int)result[CmdServer.SUB_CODE];
            return code;
        }

    }
}
