using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;


namespace FenbeRia
{
    /// <summary>
    /// Header is a JSON object holding Method, To, From, SeqNo and Content-lines, plus optional
    /// Subject and Contents. Contents is only read when Content-lines is above zero, so the two
    /// must be kept in step.
    /// </summary>
    public class DmNotificationMessage
    {
        public const string envelopeProtocol = "Protocol";
        public const string envelopeDestination = "Destination";

        public const string headerMethod = "Method";
        public const string headerSubject = "Subject";
        public const string headerTo = "To";
        public const string headerFrom = "From";
        public const string headerSeqNo = "SeqNo";
        public const string headerContentLines = "Content-lines";
        public const string headerContents = "Contents";

        private JObject msgHdr;
        private bool isValidMsg;
        private string destination;

        //for UPD NOTIFY propagation in the framework
        public JObject MsgHdr { get => msgHdr; set => msgHdr = value; }
        public bool IsValidMsg { get => isValidMsg; set => isValidMsg = value; }
        public string Destination { get => destination; set => destination = value; }

        public string protocolName = "UNP";
        public string protocolVersion = "0.1";


        /**
         * This is an important constructor for constructing UNP message headers in a framework.
         * @param seqNo, other fields can all be derived from this function's parameters.
         */
        public DmNotificationMessage(String method, String to,
                String from, int seqNo)
        {
            // Stays false if any Add throws, for example on a duplicate key. The caller then holds
            // a partly filled header.
            isValidMsg = false;
            msgHdr = new JObject();
            try
            {
                msgHdr.Add(headerMethod, method);
                msgHdr.Add(headerTo, to);
                msgHdr.Add(headerFrom, from);
                msgHdr.Add(headerSeqNo, seqNo);
                msgHdr.Add(headerContentLines, 0);
                // The envelope destination starts equal to To. Packetize writes To again rather
                // than this field, so setting Destination alone never changes outgoing messages.
                destination = to;
                isValidMsg = true;
            }
            catch { }
        }

        /**
         * Parse a notification message with a specific protocol.
         * @param msg
         * @return
         */
        public DmNotificationMessage(String msg, String protocol)
        {
            Parse(msg, protocol);
        }

        /**
         * Parse a notification message with default protocol.
         * @param msg
         * @return
         */
        public DmNotificationMessage(String msg)
        {
            Parse(msg, protocolName);
        }

        private Boolean Parse(string msg, string protocol)
        {
            isValidMsg = false;

            // The prefix test matches name and '/', not the version, so any version of the same
            // protocol is accepted. Parse also throws on a null message rather than returning
            // false.
            if (msg.Length == 0 || !msg.StartsWith(envelopeProtocol + ":" + protocol + "/"))
            {
                return false;
            }
            int destStart = msg.IndexOf(envelopeDestination + ":");
            if (destStart >= 0)
            {
                destStart = destStart + envelopeDestination.Length + 1;
                // Requires at least one character between "Destination:" and ';'. An empty
                // destination leaves the message invalid.
                int delimiter = msg.IndexOf(";", destStart);
                if (delimiter > destStart)
                {
                    destination = msg.Substring(destStart, delimiter - destStart);

                    // The JSON is taken from the first '{' anywhere in the message, so the
                    // envelope text before it must hold no '{'.
                    int actualContent = msg.IndexOf("{");// "{content}"
                    if (actualContent >= 0)
                    {
                        try
                        {
                            // The parsed object replaces the whole header, so Content-lines and
                            // Contents come only from the sender. If the object is not valid JSON,
                            // the error is logged and the message stays invalid.
                            msgHdr = JObject.Parse(msg.Substring(actualContent));
                            isValidMsg = true;
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error(e.Message);
                        }
                    }
                }
            }
            return isValidMsg;
        }

        public void SetProtocolName(String protocol)
        {
            protocolName = protocol;
        }

        public void SetProtocolVersion(String  version)
        {
            protocolVersion = version;
        }

        /**
         * This API helps to facilitate reliability at application level
         * Can be later applied to signal certain type of messages.
         * @param subject
         */
        public void AddSubject(String subject)
        {
            try
            {
                // JObject.Add throws on an existing key, so a second subject is dropped silently.
                // The first one is kept.
                msgHdr.Add(headerSubject, subject);
            }
            catch { }
        }

        private String GetHeader(String header)
        {
            String retVal = null;
            try
            {
                // Returns null when the header is missing or the value cannot be cast to string.
                retVal = (String)msgHdr[header];
            }
            catch { }

            return retVal;
        }

        public String GetMethod()
        {
            return GetHeader(headerMethod);
        }

        public String GetSubject()
        {
            return GetHeader(headerSubject);
        }

        public String GetTo()
        {
            return GetHeader(headerTo);
        }

        public String GetFrom()
        {
            return GetHeader(headerFrom);
        }

        public int GetSeqNo()
        {
            int retVal = 0;
            try
            {
                // Zero is returned both for a real SeqNo of 0 and for a missing or non-numeric
                // one.
                retVal = (int)msgHdr[headerSeqNo];
            }
            catch { }

            return retVal;
        }

        public JArray GetContents()
        {

            JArray contents = null;

            try
            {
                // A message without Content-lines makes the cast throw, and the result is null,
                // the same as for an empty body.
                int linesOfContent = (int)msgHdr[headerContentLines];

                if (linesOfContent > 0)
                {
                    contents = (JArray)msgHdr[headerContents];
                }
            }
            catch { }

            return contents;
        }


        /**
  * This API involves in "APP PROTOCOL". RESERVED API!!!
  * An overridable way to add additional things before the actual content is added.
  * For example: You would like to hack the actual contents to add additional things.
  * @param content
  * @return
  */
        public virtual JObject PrefixContentProtocol(JObject content)
        {
            return content;
        }


        /**
 * This API involves in "APP PROTOCOL". RESERVED API!!!
 * Two parties: server v.s. client can define their own set of compatible rule and
 * they need to keep them updated.
 * 
 * @param content is in JSONObject format.
 */
        public void AppendBody(JObject content)
        {
            if(content!=null) {
                try {
                JArray contents = null;

                // Reuses the existing array only when the count says there is one, then writes
                // both back. Unlike the list and array overloads, this one skips
                // PrefixContentProtocol.
                int linesOfContent = (int) msgHdr[headerContentLines];

                if (linesOfContent > 0) {
                    contents = (JArray) msgHdr[headerContents];
                }
                else {
                    contents = new JArray();
                }

                // The count is raised by one per item. With 2 existing lines and 3 appended,
                // Content-lines becomes 5.
                contents.Add(content);
               
                linesOfContent++;

                msgHdr[headerContents] = contents;
                msgHdr[headerContentLines]=linesOfContent;
            }
            catch{ }
        }
        }

        /**
         * Append this content list to the existing content if any.
         * @param contentList
         */
        public void AppendBody(List<JObject> contentList)
        {
            try
            {
                JArray contents = null;

                int linesOfContent = (int)msgHdr[headerContentLines];

                if (linesOfContent > 0)
                {
                    contents = (JArray)msgHdr[headerContents];
                }
                else
                {
                    contents = new JArray();
                }

                JObject packedContent;
                // If any item throws part way through, the catch skips the write-back. Items
                // already added to a reused array stay, but Content-lines keeps its old value.
                foreach (JObject content in contentList)
                {
                    // do protocol prefix
                    packedContent = PrefixContentProtocol(content);

                    contents.Add(packedContent);
                    linesOfContent++;
                }

                msgHdr[headerContents] = contents;
                msgHdr[headerContentLines] = linesOfContent;
            }
            catch { }
        }

        /**
 * Append this content array to the existing content if any.
 * @param contentArray : the item can be any JsonObject
 */
        public void AppendBody(JArray contentArray)
        {
            try
            {
                JArray contents = null;

                int linesOfContent = (int)msgHdr[headerContentLines];

                if (linesOfContent > 0)
                {
                    contents = (JArray)msgHdr[headerContents];
                }
                else
                {
                    contents = new JArray();
                }

                for (int i = 0; i < contentArray.Count; i++)
                {
                    // An element that is not a JSON object makes the cast throw, which ends the
                    // whole append.
                    JObject content = (JObject)contentArray[i];
                    // do protocol prefix
                    content = PrefixContentProtocol(content);

                    contents.Add(content);
                    linesOfContent++;
                }

                msgHdr[headerContents] = contents;
                msgHdr[headerContentLines] = linesOfContent;
            }
            catch { }
        }

        public String Packetize()
        {
            // Wire form: "Protocol:<name>/<version>;Destination:<To>;" then the header as compact
            // JSON. With name FSP, version 0.1 and To "B" this starts
            // "Protocol:FSP/0.1;Destination:B;{". Parse reads the destination up to the first ';'
            // after "Destination:", so a To value containing ';' is cut short on the other side.
            return envelopeProtocol + ":" + protocolName+ "/" + protocolVersion + ";" 
                + envelopeDestination + ":"
                + GetTo() + ";" + msgHdr.ToString(Formatting.None);
        }

        public void SetMethod(String method)
        {
            try
            {
                msgHdr[headerMethod] = method;
            }
            catch { }
        }
    }


    public class DmFspMsg : DmNotificationMessage
    {
        /** 
         * FSP column definition. It is file spec with mandatory columns
         */
        public const string LOCAL_FILES_COLUMN_CATEGORY = "category";
        public const string LOCAL_FILES_COLUMN_TITLE = "title";
        public const string LOCAL_FILES_COLUMN_URL = "url";
        public const string LOCAL_FILES_COLUMN_THUMB = "thumb";
        public const string LOCAL_FILES_COLUMN_THUMB_URL = "thumb_url";
        public const string LOCAL_FILES_COLUMN_SIZE = "size";
        public const string LOCAL_FILES_COLUMN_DATE = "date"; //Publish date
        public const string LOCAL_FILES_COLUMN_PATH = "path"; //Local path
        public const string LOCAL_FILES_COLUMN_VERSION = "version";
        public const string LOCAL_FILES_COLUMN_VERSION_CODE = "ver_code";
        public const string LOCAL_FILES_DOWNLOAD_EXT = ".dm";//A temporal file extension when the file is not downloaded fully
        public const string LOCAL_FILES_COLUMN_NULL = "";//Empty string column
        public const string LOCAL_FILES_COLUMN_APK_PKG = "pkg_name";//For app package name
        public const string LOCAL_FILES_COLUMN_DIGEST = "digest"; // MD5 string
        public const string LOCAL_FILES_COLUMN_SUBTYPE = "subtype";// catAll != 0 || catAll != -1 && catAll != 1 =  vendor specific sub type
        public const string LOCAL_FILES_COLUMN_NETWORK = "network";// Upload network for this file (request) - optional for DB table
                                                                   /**
                                                                    * FSP column definition. It is a group share extension with mandatory file spec
                                                                    */
        public const string DM_GROUP_SESSION_ID = "session";
        public const string FILES_COLUMN_OWNER = "owner";

        public const string CONTENT_PROTOCOL = "http";
        public const string MEDIA_FILE_URL_PREFIX = "/media/db/fetch/";
        public const string MEDIA_THUMB_URL_PREFIX = "/media/db/thumb/";
        /**
         * FSP header definition. It is file spec within UNP, i.e. a header + content body.
         *
         * */
        public const string fspProtocolName = "FSP";
        public const string fspProtocolVersion = "0.1";

        //methods
        public const string methodSubscribe = "SUBSCRIBE";
        public const string methodNotify = "NOTIFY";
        public const string methodUpdate = "UPDATE";
        public const string methodInvite = "INVITE";
        public const string methodMessage = "MESSAGE";
        public const string methodInfo = "INFO";
        public const string methodBye = "BYE";
        public const string methodAck = "ACK";


        public const string subjectKeepAlive = "keep-alive";
        public const string subjectPoolList = "pool-list";
        public const string subjectFileUrl = "file-url";
        public const string subjectPushingLog = "pushing-log";
        public const string subjectPullingLog = "pulling-log";
        public const string subjectSharingLog = "sharing-log";
        public const string subjectDownloadingLog = "downloading-log";
        public const string subjectSharingHistory = "sharing-history";
        public const string subjectHistoryUpdate = "history-update";
        public const string subjectOneWayObject = "oneway-object";

        //For DM internal content backup
        public const string methodBackup = "X_BACKUP";
        public const string methodAuth = "X_AUTH";
        public const string subjectBackupList = "backup-list";
        public const string subjectBackupComplete = "backup-complete";

        //for body
        public const string bodyFileOwner = FILES_COLUMN_OWNER;
        public const string bodyFileCategory = LOCAL_FILES_COLUMN_CATEGORY;
        public const string bodyFileTitle = LOCAL_FILES_COLUMN_TITLE;
        public const string bodyFileContentUrl = LOCAL_FILES_COLUMN_URL;
        public const string bodyFileThumbnailUrl = LOCAL_FILES_COLUMN_THUMB_URL;
        public const string bodyFileSize = LOCAL_FILES_COLUMN_SIZE;
        public const string bodyFileDate = LOCAL_FILES_COLUMN_DATE;
        public const string bodyFileVersion = LOCAL_FILES_COLUMN_VERSION;
        public const string bodyFileDigest = LOCAL_FILES_COLUMN_DIGEST;
        public const string bodyGroupSessionId = DM_GROUP_SESSION_ID;

        // DM FHS listening port */
        public const int DM_FHS_LISTENING_PORT = 9876;

        public DmFspMsg(String method, String to,
                String from, int seqNo) :
                base(method, to, from, seqNo)
        {
            SetProtocolName(fspProtocolName);
            SetProtocolVersion(fspProtocolVersion);

        }

        /**
         * Parse a notification message. It would double check if this is FSP message or not; if not mark as invalid.
         * @param msg
         * @return
         */
        public DmFspMsg(String msg)
            : base(msg, fspProtocolName)
        {
            // The base constructor has already checked for the FSP prefix. These calls only make a
            // later Packetize use FSP/0.1.
            SetProtocolName(fspProtocolName);
            SetProtocolVersion(fspProtocolVersion);
        }

        public bool IsFsp()
        {
            return IsValidMsg;
        }

        /**
         * An overridable way to add additional things before the actual content is added.
         *
         * Only replace Url when source is default. Skip if changed.
         *
         * @param content
         * @return
         */
        public override JObject PrefixContentProtocol(JObject content)
        {
            try { 
            // Backward compatible here
            String originalRawUrl = (string)content[LOCAL_FILES_COLUMN_URL];
            String originalRawThumbnailUrl = (string)content[LOCAL_FILES_COLUMN_THUMB_URL];

            // Both url and thumb_url must be present. A null value makes StartsWith throw, and the
            // content is then returned unchanged. Values that already start with "http" are
            // treated as final.
            bool isUrlModified = originalRawUrl.StartsWith(CONTENT_PROTOCOL);
            bool isThumbUrlModified = originalRawThumbnailUrl.StartsWith(CONTENT_PROTOCOL);

            string category = "";
            string title = "";
            string owner = "";

            // only modify content protocol when it needs
            if (!isUrlModified || !isThumbUrlModified)
            {
                category = (string)content[LOCAL_FILES_COLUMN_CATEGORY];
                title = (string)content[LOCAL_FILES_COLUMN_TITLE];

                // An owner is only added when missing, and falls back to "" when no IMEI is found.
                // A "" owner gives a URL with no host part.
                if (content[FILES_COLUMN_OWNER] == null)
                {
                    string imei = Utilities.GetImei();
                    if(imei== null)
                    {
                        imei = "";
                    }
                        content.Add(FILES_COLUMN_OWNER, imei);
                }

                owner = (string)content[FILES_COLUMN_OWNER];
            }

            // file
            if (!isUrlModified)
            {
                try
                {
                    // URL in FSP content (FSP message) =
                    // http://phone_ip:9876/media/db/fetch/catName/file_path/fileName.ext
                    string targetUrl = MEDIA_FILE_URL_PREFIX + category + "/" + originalRawUrl + "/" + title;
                    content[LOCAL_FILES_COLUMN_URL] = CONTENT_PROTOCOL + "://" + owner + ":" + DM_FHS_LISTENING_PORT + targetUrl;
                }
                catch { }
            }

            // thumbnail
            if (!isThumbUrlModified)
            {
                try
                {
                    string targetUrl = MEDIA_THUMB_URL_PREFIX + category + "/" + originalRawThumbnailUrl + "/" + title;
                    content[LOCAL_FILES_COLUMN_THUMB_URL] = CONTENT_PROTOCOL + "://" + owner + ":" + DM_FHS_LISTENING_PORT + targetUrl;
                }
                catch { }
            }
            }
            catch { }

            return content;
        }
    }



    public class DmUserMsg : DmNotificationMessage
    {
        public const string userProtocolName = "USER";
        public const string userProtocolVersion = "0.1";

        public const string methodAdd = "ADD";
        public const string methodDelete = "DELETE";
        public const string methodUpdate = "UPDATE";

        /**
         * Construct an operation for a specific user.
         * @param oper
         */
        public DmUserMsg(int oper) :
                base("", "N/A", "N/A", 0)
        {
            string method = null;

            // Only 1, 2 and 3 are mapped. Any other code sets Method to null, and GetOper returns
            // -1 for it.
            switch (oper)
            {
                case (int)DmUserProtocolOperation.OP_ADD:
                    method = methodAdd;
                    break;
                case (int)DmUserProtocolOperation.OP_REMOVE:
                    method = methodDelete;
                    break;
                case (int)DmUserProtocolOperation.OP_CHANGE:
                    method = methodUpdate;
                    break;
            }

            SetMethod(method);
            SetProtocolName(userProtocolName);
            SetProtocolVersion(userProtocolVersion);
        }

        /**
         * Parse a notification message. It would double check if this is USER message or not; if not mark as invalid.
         * @param msg
         * @return
         */
        public DmUserMsg(String msg)
            : base(msg, userProtocolName)
        {
            SetProtocolName(userProtocolName);
            SetProtocolVersion(userProtocolVersion);
        }

        public Boolean IsUserProtocol()
        {
            return IsValidMsg;
        }

        /**
         *
         * The following 3 operations are different from our traditional way of swapping ID<->name.
         * They are constant values to standardize USER protocol methods.
         * @return
         */
        public int GetOper()
        {
            // This is the reverse of the constructor mapping. It gives ADD=1, DELETE=2, UPDATE=3
            // and -1 for anything else, so the two lists must change together.
            int retVal = -1;
            string method = GetMethod();

            if (methodAdd.Equals(method))
            {
                retVal = (int)DmUserProtocolOperation.OP_ADD;
            }
            else if (methodDelete.Equals(method))
            {
                retVal = (int)DmUserProtocolOperation.OP_REMOVE;
            }
            else if (methodUpdate.Equals(method))
            {
                retVal = (int)DmUserProtocolOperation.OP_CHANGE;
            }

            return retVal;
        }
    }


    public class DmWlanInviteResponse
    {
        public static readonly string GRANTED = "isGranted";
        public static readonly string REASON = "Reason";
        public static readonly string USER = "user";



        /**
         * Marks whether the invite was granted
         */
        public bool Granted { get; set; }

        /**
         * Marks the reason for failure (blocked/not allowed etc.)
         */
        public long Reason { get; set; }

        /**
         * Marks the user that was associated with the invite granting or rejecting
         */
        private string User { get; set; }

        /**
         * Used for initiating failure or grant messages.
         */
        public DmWlanInviteResponse()
        {
                Granted = false;
                Reason = 0L;
                User = null;
        }

        /**
         * Used for initiating failure or grant messages.
         */
        public DmWlanInviteResponse(bool granted, long reason, string user)
        {
            Granted = granted;
            Reason = reason;
            User = user;
        }

        /**
         * Converts the object to string
         */
        public override string ToString()
        {
            JObject result = new JObject();

            // Granted and Reason are written as strings ("True"/"False" and the decimal number),
            // not as JSON bool or number. The user key is left out when User is null.
            result.Add(GRANTED, Granted.ToString());
            result.Add(REASON, Reason.ToString());
            if (User != null)
            {
                result.Add(USER, User);
            }

            return result.ToString();
        }
    }
}
