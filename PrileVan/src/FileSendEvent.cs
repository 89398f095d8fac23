/*
 * Defines a file-send notification that carries no data. OnFileSendEvent raises FileSendEvent with
 * the center as sender, and the empty default handler lets it be raised with no subscribers.
 */
using System;

namespace PrileVan
{
    public class FileSendEventArgs : EventArgs
    {
        public FileSendEventArgs()
        {
        }

    }

    public delegate void FileSendDelegates();
    public class FileSendEventCenter
    {
        public event EventHandler<FileSendEventArgs> FileSendEvent = delegate { };
        public void OnFileSendEvent(FileSendEventArgs e)
        {
            if (FileSendEvent != null)
                FileSendEvent(this, e);
        }
    }
}
