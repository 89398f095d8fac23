/*
 * Decodes binary command packets into JSON, runs the requested hotspot, IP or repair action
 * through ServiceUtil, and builds a JSON reply. HandleCmd is the entry point: it calls
 * BytesToJObject, dispatches on the numeric CMD value to one handler, and returns that handler's
 * object. JObjectToBytes writes a reply back in the same layout: a magic int at offset 0, the
 * text's byte length at offset 4, then UTF-16 JSON text from offset 8. Each handler fills RESULT
 * and MSG, and the hotspot start adds interface details on success.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using loggers;

namespace SolriTor
{
    class CmdCenter
    {
        /// <summary>
        /// Command numbers compared in HandleCmd; any other value dispatches to no handler and
        /// leaves the reply as an empty object.
        /// </summary>
        public const int CMD_START_HOTSPOT = 1;
        public const int CMD_STOP_HOTSPOT = 2;
        public const int CMD_SET_STATIC_IP = 6;
        public const int CMD_SET_DYNAMIC_IP = 7;
        public const int CMD_AUTO_REPAIR = 12;

        /// <summary>
        /// Values written under RESULT_KEY by the handlers.
        /// </summary>
        public const int RESULT_OK = 0;
        public const int RESULT_ERR = 1;
        //指定错误码，当前端请求启动热点失败时，返回此值，前端根据此值判断是否是驱动不支持
        public const int RESULT_ERR_FAILED_TO_START = 2;

        public const string CMD_KEY = "CMD";
        /// <summary>
        /// Only the presence of this key in a request matters; its value is never read.
        /// </summary>
        public const string CMD_NO_RESULT = "NO_RESULT_FLAG";
        public const string RESULT_KEY = "RESULT";
        public const string IS_WFD_KEY = "IS_WIFIDIRECT";
        public const string MSG_KEY = "MSG";
        public const string SUB_CODE = "CODE";

        public const string SSID_KEY = "SSID";
        public const string PASS_KEY = "PASS";
        public const string MAC_KEY = "MAC";
        public const string INTERFACE_NAME_KEY = "INTERFACE";
        public const string UPDATE_PKG_PATH = "UPDATE_PATH";
        public const string IP_ADDRESS = "IP_ADDR";
        public const string OP_CODE = "op";
        public const string OP_DATA = "data";

        /// <summary>
        /// Expected as the first four bytes of every packet, in the machine's byte order as
        /// BitConverter reads it.
        /// </summary>
        public const int PRO_MAGIC  = 0x2A2B;
        /// <summary>
        /// Size of every buffer JObjectToBytes returns; after the 8-byte header this leaves 4088
        /// bytes, about 2044 UTF-16 characters, for the JSON text.
        /// </summary>
        public const int PKT_LEN = 4096;

        public static JObject BytesToJObject(byte [] buf)
        {
            // The 8 bytes are the magic and the length field; anything shorter cannot hold a
            // header.
            if (buf == null || buf.Length < 8)
            {
                return null;
            }
            int magic = BitConverter.ToInt32(buf, 0);
            if (magic == PRO_MAGIC)
            {
                int str_len = BitConverter.ToInt32(buf, 4);
                // Keeps the declared length inside the buffer, so GetString never reads past the
                // end; a 4096-byte packet allows at most 4088.
                if (str_len < 0 || str_len > buf.Length - 8)
                {
                    return null;
                }
                // Only str_len bytes are decoded, so zero padding after the text is ignored.
                String readStr = Encoding.Unicode.GetString(buf, 8, str_len);
                // Empty text, a wrong magic, or JSON that fails to parse all give null, which
                // HandleCmd reports as a parse error.
                if (!string.IsNullOrEmpty(readStr))
                {
                    try
                    {
                        return JObject.Parse(readStr);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        public static byte [] JObjectToBytes(JObject obj)
        {
            // The fixed-size array backs the stream, so the stream cannot grow; header plus text
            // must fit in PKT_LEN bytes, and unused trailing bytes stay zero.
            byte[] sendBuf = new byte[PKT_LEN];
            Stream stream = new MemoryStream(sendBuf);
            byte[] magis = BitConverter.GetBytes(PRO_MAGIC);
            stream.Write(magis, 0, magis.Length);
            // JObject.ToString emits indented JSON, so its whitespace also counts toward the size
            // limit.
            String str = obj.ToString();
            byte[] strByte = Encoding.Unicode.GetBytes(str);
            // The length field holds bytes, not characters: 10 characters give 20.
            byte[] strLen = BitConverter.GetBytes(strByte.Length);
            stream.Write(strLen, 0, strLen.Length);
            stream.Write(strByte, 0, strByte.Length);
            return sendBuf;
        }

        public static JObject HandleCmd(byte[] buf)
        {
            JObject cmd = CmdCenter.BytesToJObject(buf);
            JObject response = new JObject();
            // No request was decoded, so this reply carries only MSG with no RESULT, and the
            // no-result flag cannot be checked.
            if (cmd == null)
            {
                loggers.loger.Instance.Debug("get Cmd Error");
                response.Add(CmdCenter.MSG_KEY, "parse packet error");
                return response;
            }

            JToken value;
            if (!cmd.TryGetValue(CMD_KEY, out value))
            {
                response.Add(CmdCenter.MSG_KEY, "no CMD");
            }
            else
            {
                // The cast expects a numeric CMD; a value that cannot convert to int throws out of
                // HandleCmd uncaught.
                int ncmd = (int)value;
                loggers.loger.Instance.Info("DATA RECEIVED====>" + ncmd);
                if (ncmd == CMD_START_HOTSPOT)
                {
                    response = HandleStartHotspot(cmd);
                }
                else if (ncmd == CMD_STOP_HOTSPOT)
                {
                    response = HandleStopHotspot(cmd);
                }
                else if (ncmd == CMD_SET_STATIC_IP)
                {
                    response = HandleSetStaticIp(cmd);
                }
                else if (ncmd == CMD_SET_DYNAMIC_IP)
                {
                    response = HandleSetDynamicIp(cmd);
                }
                else if (ncmd == CMD_AUTO_REPAIR)
                {
                    response = HandleAutoRepair(cmd);
                }
            }

            // Checked after dispatch, so a flagged command still runs its handler and only its
            // reply is dropped.
            if (cmd.TryGetValue(CmdCenter.CMD_NO_RESULT, out value))
            {
                return null;
            }
            else
            {
                return response;
            }
        }

        static JObject HandleStartHotspot(JObject cmd)
        {
            JObject result = new JObject();
            loggers.loger.Instance.Info("cmd: start hotspot");
            // A missing key yields null, which is passed on to ServiceUtil unchanged.
            String ssid = (String)cmd[SSID_KEY];
            String pass = (String)cmd[PASS_KEY];
            int os_ret;
            // os_ret receives the OS reason code and is read only when the start fails.
            bool ret = ServiceUtil.StartHostednetwork(ssid, pass, out os_ret);
            if (ret == true)
            {
                result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_OK);
                // HostedInfo is read after a successful start, so it describes the network just
                // started.
                result.Add(CmdCenter.MAC_KEY, ServiceUtil.HostedInfo.Mac);
                result.Add(CmdCenter.INTERFACE_NAME_KEY, ServiceUtil.HostedInfo.Name);
                result.Add(CmdCenter.MSG_KEY, "start hosted network ok");
                result.Add(CmdCenter.IS_WFD_KEY, ServiceUtil.HostedInfo.IsWifiDirectAp);
                loggers.loger.Instance.Error("start hotspot success, IsWifiDirectAp-co:" + ServiceUtil.HostedInfo.IsWifiDirectAp);
            }
            else
            {
                //启动失败，确定是哪种失败的原因
                if (os_ret == (int)SolreTix.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_ap_start_failed)
                {
                    // Only the ap-start-failed reason maps to this code; every other failure
                    // reason reports the generic RESULT_ERR.
                    result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_ERR_FAILED_TO_START);
                    result.Add(CmdCenter.MSG_KEY, "driver failed to start hosted network. see /log/SolriTor.run");
                }
                else
                {
                    result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_ERR);
                    result.Add(CmdCenter.MSG_KEY, "start hosted network failed. see /log/SolriTor.run");
                }
                loggers.loger.Instance.Error("start hotspot failed");
            }
            return result;
        }

        static JObject HandleStopHotspot(JObject cmd)
        {
            JObject result = new JObject();
            loggers.loger.Instance.Info("cmd: stop hotspot");

            bool ret = ServiceUtil.StopHostednetwork();

            // RESULT is 0 on success and 1 on failure, and the matching MSG is added below.
            result.Add(CmdCenter.RESULT_KEY, ret ? CmdCenter.RESULT_OK : CmdCenter.RESULT_ERR);
            if (!ret)
            {
                result.Add(CmdCenter.MSG_KEY, "stop hosted network error");
                loggers.loger.Instance.Error("stop hotspot failed");
            }
            else
            {
                result.Add(CmdCenter.MSG_KEY, "stop hosted network ok");
                loggers.loger.Instance.Info("stop hotspot success");
            }
            return result;
        }

        /// <summary>
        /// 自动修复网络环境
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        static JObject HandleAutoRepair(JObject cmd)
        {
            JObject result = new JObject();

            // AutoRepair's outcome is never read, so RESULT_OK is reported whenever the call
            // returns.
            ServiceUtil.AutoRepair();
            result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_OK);
            result.Add(CmdCenter.MSG_KEY, "ResetEnvironment() end");

            return result;
        }
        //为指定网卡添加静态IP
        /// <summary>
        /// 为指定网卡添加静态IP
        /// </summary>
        /// <param name="cmd">包含name和ip_addr的cmd</param>
        /// <returns></returns>
        static JObject HandleSetStaticIp(JObject cmd)
        {
            JObject result = new JObject();
            // Both values come from the request and are null when their key is absent; the call's
            // third argument is fixed at false.
            String _ipAddress = (String)cmd[IP_ADDRESS];
            String _interfaceName = (String)cmd[INTERFACE_NAME_KEY];
            bool ret = ServiceUtil.SetStaticIP(_ipAddress, _interfaceName, false);
            if (ret)
            {
                result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_OK);
                result.Add(CmdCenter.MSG_KEY, "SetStaticIP() ok");
            }
            else
            {
                result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_ERR);
                result.Add(CmdCenter.MSG_KEY, "SetStaticIP() error");
            }
            return result;
        }

        /// <summary>
        /// 为指定网卡设置动态IP（检查dhcp）
        /// </summary>
        /// <param name="cmd">需要检查的网卡</param>
        /// <returns></returns>
        static JObject HandleSetDynamicIp(JObject cmd)
        {
            JObject result = new JObject();
            // Only INTERFACE is read from the request; a missing key passes null to SetDynamicIP.
            string _interfaceName = (String)cmd[INTERFACE_NAME_KEY];
            bool ret = ServiceUtil.SetDynamicIP(_interfaceName);
            if (ret)
            {
                result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_OK);
                result.Add(CmdCenter.MSG_KEY, "SetDynamicIP() ok");
            }
            else
            {
                result.Add(CmdCenter.RESULT_KEY, CmdCenter.RESULT_ERR);
                result.Add(CmdCenter.MSG_KEY, "SetDynamicIP() error");
            }
            return result;
        }
    }
}
