using System;
using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    /// <summary>
    /// Transfer control message sent to the peer in an FSP MESSAGE: mMessageId 2 deletes, 3 stops
    /// the transfer the peer knows by (mDeviceId, mKey).
    /// </summary>
    public class DmTransferMessage
    {
        public int mType;
        public int mMessageId;
        public int mParam;
        public string mDeviceId;
        public string mKey;
        public string mTitle;

        public DmTransferMessage(int type)
        {
            mType = type;
        }

        public JObject ToJson()
        {
            JObject obj = new JObject();
            obj.Add("type", mType);
            obj.Add("msgid", mMessageId);
            obj.Add("param", mParam);
            obj.Add("device", mDeviceId);
            obj.Add("key", mKey);
            obj.Add("title", mTitle);
            return obj;
        }

        /// <summary>
        /// Returns null when the content is not a transfer message.
        /// </summary>
        public static DmTransferMessage FromJson(JObject obj)
        {
            if (obj == null || obj["msgid"] == null)
            {
                return null;
            }
            try
            {
                DmTransferMessage msg = new DmTransferMessage((int)obj["type"]);
                msg.mMessageId = (int)obj["msgid"];
                msg.mParam = (int)obj["param"];
                msg.mDeviceId = (string)obj["device"];
                msg.mKey = (string)obj["key"];
                msg.mTitle = (string)obj["title"];
                return msg;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("DmTransferMessage: " + e.Message);
                return null;
            }
        }
    }
}
