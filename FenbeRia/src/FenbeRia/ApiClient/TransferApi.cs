/*
 * Builds transfer logs as JSON objects and queues them as POST requests to the transfers endpoint.
 * A TransferLog holds a session id, revision, product id and creation time, plus a "trans" array
 * of item objects that is created when the first item is added. TransferLogManager is a singleton
 * that keeps every log begun since the last EndTransferLog. BeginTransferLog must come before
 * AddTransferItem, or items are silently dropped. EndTransferLog uploads each log that has at
 * least one item and then forgets them all.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenbeRia.ApiClient
{
    public static class TransferApi
    {
        #region URL
        private const string TRANSFER_URL = "/v3/transfers";
        #endregion

        public class TransferLog
        {
            private JObject json = new JObject();

            public TransferLog(string sessionId, int rev)
            {
                this.json.Add("s", sessionId);
                this.json.Add("rev", rev);
                this.json.Add("pId", ApiConfig.PRODUCT_ID);
                this.json.Add("now", Utilities.CurrentTimeMillis());
            }

            public JObject Json
            {
                get
                {
                    return json;
                }
            }

            public void AddTransferItem(TransferItem item)
            {
                JToken transToken;
                // The array is created on the first item only, so a log with no items has no
                // "trans" key at all; EndTransferLog relies on this to skip empty logs.
                if(!json.TryGetValue("trans", out transToken))
                {
                    JArray arrayTRANS = new JArray();
                    json.Add("trans", arrayTRANS);
                    transToken = arrayTRANS;
                }
                ((JArray)transToken).Add(item.Json);
            }
        }

        public class TransferItem
        {
            #region private variable
            private JObject trans = new JObject();
            private string oZid = "";
            private string rZid = "";
            #endregion

            public TransferItem(string key, string fileName, long size, string ownerId, string recvId, int cat, int direction)
            {
                trans.Add("k", key);
                trans.Add("n", fileName);
                trans.Add("s", size);
                trans.Add("oDId", ownerId);
                trans.Add("rDId", recvId);
                trans.Add("cat", cat);
                trans.Add("d", direction);
                trans.Add("a", 0);
                trans.Add("now", Utilities.CurrentTimeMillis());
            }

            public string OwnerZid
            {
                get
                {
                    return oZid;
                }
                // Set at most once per item, because JObject.Add throws if "oZId" is already
                // present.
                set
                {
                    oZid = value;
                    trans.Add("oZId", oZid);
                }
            }

            public string RecvZid
            {
                get
                {
                    return rZid;
                }
                // Same rule as OwnerZid: a second set would throw on the duplicate "rZId" key.
                set
                {
                    rZid = value;
                    trans.Add("rZId", rZid);
                }
            }

            public JObject Json
            {
                get
                {
                    return trans;
                }
            }
        }

        /// <summary>
        /// Only enqueues the request with RequestManager, so true means queued, not delivered.
        /// </summary>
        public static bool UploadTransfer(TransferLog tlog)
        {
            ApiRequest req = new ApiRequest(ApiRequest.ReqType.POST, ApiConfig.SCHEME, ApiConfig.PC_SERVER, TRANSFER_URL);
            req.SetBody(tlog.Json);
            RequestManager.Instance.AddRequest(req);
            return true;
        }
    }

    public sealed class TransferLogManager
    {
        private static TransferLogManager instance = new TransferLogManager();
       
        public static TransferLogManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Holds every log begun since the last EndTransferLog, in start order; only the newest one
        /// is current.
        /// </summary>
        private LinkedList<TransferApi.TransferLog> tlogs = new LinkedList<TransferApi.TransferLog>();
        private TransferApi.TransferLog current = null;

        public TransferLogManager() { }

        public void BeginTransferLog(string sid)
        {
            // Starting a new log while one is open keeps the earlier one in tlogs, where it gets
            // no more items but is still uploaded at the end.
            this.current = new TransferApi.TransferLog(sid, 1);
            this.tlogs.AddLast(current);
        }

        public void AddTransferItem(TransferApi.TransferItem item)
        {
            if (current != null)
            {
                current.AddTransferItem(item);
            }
        }

        public void EndTransferLog()
        {
            // Cleared first, so items added after this call are ignored until the next
            // BeginTransferLog.
            current = null;

            foreach (TransferApi.TransferLog tlog in tlogs)
            {
                JToken jrtrans;
                if (tlog.Json.TryGetValue("trans", out jrtrans))
                {
                    JArray arrayTRANS = (JArray)jrtrans;
                    if (arrayTRANS.Count > 0)
                    {
                        TransferApi.UploadTransfer(tlog);
                    }
                }
            }

            // Logs without items are dropped here without being uploaded.
            this.tlogs.Clear();
        }
    }
}
