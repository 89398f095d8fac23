/*
 * Holds one application-wide list of chat items for binding, created once through a static
 * readonly field and reached via Instance. Each add or clear locks the list object itself, so
 * these mutators never run at the same time. Each then raises PropertyChanged for
 * ChatTransferHistoryList outside the lock.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;

namespace FenbeRia
{
    public sealed class DmChatTransferManager : INotifyPropertyChanged
    {
        #region PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion

        /// <summary>
        /// Initialized when the type is first used; the private constructor keeps other code from
        /// creating a second list.
        /// </summary>
        private static readonly DmChatTransferManager instance = new DmChatTransferManager();

        private MTObservableCollection<DmChatTransferItem> chattransferhistoryList;
        public MTObservableCollection<DmChatTransferItem> ChatTransferHistoryList
        {
            get { return chattransferhistoryList; }
        }
        public static DmChatTransferManager Instance
        {
            get { return instance;}
        }

        private DmChatTransferManager()
        {
            this.chattransferhistoryList = new MTObservableCollection<DmChatTransferItem>();
        }

        public void AddHistory(DmChatTransferItem item)
        {
            lock (chattransferhistoryList)
            {
                this.chattransferhistoryList.Add(item);
            }
            NotifyPropertyChanged("ChatTransferHistoryList");
        }

        /// <summary>
        /// Builds a text item through its property setters, so Type is CHAT_TYPE_TEXT and NickName
        /// stays null; the item's TextContent therefore starts with an empty name before the colon.
        /// </summary>
        public void AddHistory(string text, TransferDirection direction)
        {
            DmChatTransferItem item = new DmChatTransferItem();
            item.Content = text;
            item.Type = DmChatTransferItem.CHAT_TYPE_TEXT;
            item.Direction = direction;
            lock (chattransferhistoryList)
            {
                this.chattransferhistoryList.Add(item);
            }
            NotifyPropertyChanged("ChatTransferHistoryList");
        }

        public void ClearHistory()
        {
            lock (chattransferhistoryList)
            {
                this.ChatTransferHistoryList.Clear();
            }
            NotifyPropertyChanged("ChatTransferHistoryList");
        }
    }
}
