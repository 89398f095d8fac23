/*
 * Models one chat message exchanged with a device and raises PropertyChanged so a bound UI updates
 * when its main fields change. Outgoing messages start from GetSendMsg. Incoming ones are built by
 * FromReceivedMsg from a JSON object. For image messages the content string is itself JSON and
 * fills ThumbUrl and FilePath. Most setters raise PropertyChanged through OnPropertyChanged, while
 * the static builders write fields directly and so raise nothing.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    public class DmChatTransferItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Values stored in the type field; FromReceivedMsg compares against CHAT_TYPE_IMG to
        /// decide whether content holds nested JSON.
        /// </summary>
        public const int CHAT_TYPE_TEXT = 1;
        public const int CHAT_TYPE_IMG = 2;
        public const int CHAT_TYPE_VIDEO = 3;
        public const int CHAT_TYPE_AUDIO = 4;
        public const int CHAT_TYPE_APP = 5;
        public const int CHAT_TYPE_FILE = 6;

        private int id;
        private int status;
        private long date;
        private string nickName;
        private string content;
        private string textContent;
        private TransferDirection direction;
        private string device;
        private int type; // 1, text, 2, image, 3, video, 4, audio, 5, app, 6, file
        private string thumbUrl;
        private string filePath;
        private string title;
        private long size;
        private long complete;
        private string thumbPath;
        private string localName;
        private string category;
        private string url;
        private string apkInfo;
        private int dirFlag;
        private int network;
        private JObject Jobject;

        public string NickName
        {
            get { return this.nickName; }
            set
            {
                this.nickName = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NickName"));
            }
        }
        public string Content
        {
            get
            {
                return this.content;
            }
            set 
            {
                this.content = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Content"));
            }
        }

        /// <summary>
        /// The getter is built from nickName and content, not from textContent: nick "Pad" and
        /// content "hi" give "Pad:\r\nhi".
        /// </summary>
        public string TextContent
        {
            get
            {
                return this.nickName + ":\r\n" + this.content;
            }
            set
            {
                this.textContent = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TextContent"));
            }
        }

        public TransferDirection Direction
        {
            get { return this.direction; }
            set
            {
                this.direction = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Direction"));
            }
        }

        public string Device
        {
            get { return this.device; }
            set
            {
                this.device = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Device"));
            }
        }

        public int Type
        {
            get { return this.type; }
            set
            {
                this.type = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Type"));
            }
        }

        /// <summary>
        /// Filled only for image messages by ParseContent; unlike most properties, its setter
        /// raises no change notification.
        /// </summary>
        public string ThumbUrl
        {
            get { return this.thumbUrl; }
            set { this.thumbUrl = value; }
        }

        public string FilePath
        {
            get { return this.filePath; }
            set { this.filePath = value; }
        }

        /// <summary>
        /// Sets the field inside the object initializer, so no PropertyChanged fires; type stays 0,
        /// which matches none of the CHAT_TYPE constants.
        /// </summary>
        public static DmChatTransferItem GetSendMsg()
        {
            return new DmChatTransferItem
            {
                direction = TransferDirection.SendChat
            };
        }

        /// <summary>
        /// Reads keys "content", "device", "nick" and "type"; the string casts give null for a
        /// missing key. Only items whose type equals CHAT_TYPE_IMG have their content parsed
        /// further, and Direction is always RecvChat.
        /// </summary>
        public static DmChatTransferItem FromReceivedMsg(JObject content)
        {
            DmChatTransferItem history = new DmChatTransferItem();
            history.content = (string)content["content"];
            history.device = (string)content["device"];
            history.nickName = (string)content["nick"];
            history.type = (int)content["type"];
            history.direction = TransferDirection.RecvChat;
           
            if (history.type == CHAT_TYPE_IMG)
            {
                ParseContent(history);
            }

            return history;
        }
     
        /// <summary>
        /// For image messages the content is a JSON object whose "thumb" and "path" values become
        /// ThumbUrl and FilePath; JObject.Parse throws on text that is not a JSON object, and that
        /// exception reaches the caller of FromReceivedMsg.
        /// </summary>
        private static void ParseContent(DmChatTransferItem history)
        {
            JObject json = JObject.Parse(history.content);
            history.thumbUrl = (string)json["thumb"];
            history.filePath = (string)json["path"];
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event delegate to a local first, so a handler removed by another thread
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
