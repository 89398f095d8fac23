/*
 * Keeps one device session's data receivers, keyed by data type, and routes backup requests to
 * them. A constructor fills the receiver map once: the first with six types, the sid-based one
 * with only the image type. Each HandleBackupRequest overload first resets a pending list to the
 * receivers named in the request, then hands each entry's payload to the receiver for its key;
 * keys with no receiver are logged and skipped. AddLeft, RemoveLeft and LeftReceiverCount let
 * other code change and read that pending list under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;

using FenbeRia.CamelLib.Module;

namespace FenbeRia.CamelLib
{
    public class ReceiverSession
    {
        public string SrcIp { get; set; }
        public int SrcPort { get; set; }
        public string SrcName { get; set; }
        public string SrcImei { get; set; }

        public string Sid { get; set; }

        /// <summary>
        /// Maps a request key to its receiver; only the constructors add to it, and Dictionary.Add
        /// throws on a repeated key, so each key is added exactly once.
        /// </summary>
        private Dictionary<string, IReceiver> dataReceivers = new Dictionary<string, IReceiver>();
        
        /// <summary>
        /// Registers six receivers under the keys that request dictionaries use, each built from
        /// the same device name and callback.
        /// </summary>
        public ReceiverSession(string ip, int port, string dev, string imei, IReceiverCallback cb)
        {
            SrcIp = ip;
            SrcPort = port;
            SrcName = dev;
            SrcImei = imei;

            IReceiver tr = new TestReceiver(dev, cb);
            tr.Type = "test";
            dataReceivers.Add("test", tr);

            ImageReceiver ir = new ImageReceiver(dev, cb);
            dataReceivers.Add("image", ir);

            AppReceiver ar = new AppReceiver(dev, cb);
            dataReceivers.Add("app", ar);

            ContactsReceiver cr = new ContactsReceiver(dev, cb);
            dataReceivers.Add("contact", cr);

            SmsReceiver sr = new SmsReceiver(dev, cb);
            dataReceivers.Add("sms", sr);

            MovieReceiver mr = new MovieReceiver(dev, cb);
            dataReceivers.Add("movie", mr);
        }

        /// <summary>
        /// Session that handles only image data, so any other request key is logged as having no
        /// receiver; SrcPort and SrcImei keep their defaults of 0 and null.
        /// </summary>
        public ReceiverSession(string ip, string dev, string sid, IReceiverCallback cb)
        {
            SrcName = dev;
            Sid = sid;
            SrcIp = ip;
            ImageReceiver ir = new ImageReceiver(dev, cb);
            ir.Type = "image";
            dataReceivers.Add("image", ir);
        }

        /// <summary>
        /// Receivers still pending in the current request; every access goes through listLock.
        /// </summary>
        private List<IReceiver> leftReceiver = new List<IReceiver>();
        private object listLock = new object();

        public void AddLeft(IReceiver receiver)
        {
            lock (listLock)
            {
                leftReceiver.Add(receiver);
            }
        }

        /// <summary>
        /// List.Remove drops the first matching entry and leaves the list unchanged when the
        /// receiver is not listed.
        /// </summary>
        public void RemoveLeft(IReceiver receiver, string[] errIds)
        {
            lock (listLock)
            {
                leftReceiver.Remove(receiver);
            }
        }

        /// <summary>
        /// The count is taken under the lock but is only a snapshot that may change once the lock
        /// is released.
        /// </summary>
        public int LeftReceiverCount()
        {
            int count = 0;
            lock (listLock)
            {
               count = leftReceiver.Count;
            }
            return count;
        }

        /// <summary>
        /// Clears the pending list, so a new request discards anything left from an earlier one,
        /// and lists every receiver of the request, under listLock, before any of them runs.
        /// </summary>
        private void ListLeft(IEnumerable<string> types)
        {
            lock (listLock)
            {
                leftReceiver.Clear();
                foreach (string type in types)
                {
                    IReceiver receiver = null;
                    // Keys without a receiver are not listed, so the count covers only types this
                    // session can handle; for example, keys sms and photo in a six-receiver
                    // session list just the sms receiver, giving a count of 1.
                    if (dataReceivers.TryGetValue(type, out receiver))
                    {
                        leftReceiver.Add(receiver);
                    }
                }
            }
        }

        /// <summary>
        /// Each overload lists the request's receivers first (ListLeft), then runs them.
        /// </summary>
        public void HandleBackupRequest(Dictionary<string, string[]> ids)
        {
            ListLeft(ids.Keys);

            foreach (var kv in ids)
            {
                IReceiver receiver = null;
                if (dataReceivers.TryGetValue(kv.Key, out receiver))
                {
                    Logger.Instance.Info(String.Format("{0}.HandleBackupRequest({1})", kv.Key, kv.Value));
                    receiver.HandleBackupRequest(kv.Value);
                }
                else
                {
                    Logger.Instance.Error("no receiver for " + kv.Key);
                }
            } // end of foreach
        } // end of HandleBackupRequest

        /// <summary>
        /// Same steps as the string[] overload, passing PushArrayItem arrays to each receiver.
        /// </summary>
        public void HandleBackupRequest(Dictionary<string, BackupConts.PushArrayItem[]> ids)
        {
            ListLeft(ids.Keys);

            foreach (var kv in ids)
            {
                IReceiver receiver = null;
                if (dataReceivers.TryGetValue(kv.Key, out receiver))
                {
                    Logger.Instance.Info(String.Format("{0}.HandleBackupRequest({1})", kv.Key, kv.Value));
                    receiver.HandleBackupRequest(kv.Value);
                }
                else
                {
                    Logger.Instance.Error("no receiver for " + kv.Key);
                }
            } // end of foreach
        } // end of HandleBackupRequest

        /// <summary>
        /// Same steps again, also forwarding ip and the JSON data to each receiver's three-argument
        /// HandleBackupRequest.
        /// </summary>
        public void HandleBackupRequest(Dictionary<string, BackupConts.PushArrayItem[]> ids, string ip, JObject data)
        {
            ListLeft(ids.Keys);

            foreach (var kv in ids)
            {
                IReceiver receiver = null;
                if (dataReceivers.TryGetValue(kv.Key, out receiver))
                {
                    Logger.Instance.Info(String.Format("{0}.HandleBackupRequest({1})", kv.Key, kv.Value));
                    receiver.HandleBackupRequest(kv.Value, ip, data);
                }
                else
                {
                    Logger.Instance.Error("no receiver for " + kv.Key);
                }
            } // end of foreach
        } // end of HandleBackupRequest
    } // end of class ReceiverSession
} // end of namespace
