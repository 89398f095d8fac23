/*
 * Runs an embedded HTTP server that serves files, started on a BackgroundWorker so the caller is
 * not blocked. StartServer hands port 9876 to the worker. The worker's handler builds the server,
 * registers a file module with default MIME types and starts listening on every local address. The
 * server object is created only inside that handler, so StopServer depends on StartServer having
 * run first. A failure to start is caught, and only its message is logged.
 */
using HttpServer;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using HttpServer.HttpModules;

namespace FenbeRia
{
    /// <summary>
    /// Hosts an embedded HTTP server on a background worker
    /// </summary>
    public class HttpDownload : INotifyPropertyChanged
    {
        readonly int HTTP_PORT = 9876;
        private readonly BackgroundWorker httpDownloadWorker = new BackgroundWorker();
        //Http Stuff
        HttpServer.HttpServer httpServer;
        FileModule fileModule;

        //singleton instance of the class
        static readonly HttpDownload instance = new HttpDownload();
        private HttpDownload()
        {         
            this.httpDownloadWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.HttpDownloadWorkerDoWork);
        }
        //the public hookup
        public static HttpDownload Instance { get { return instance; } }

        public void StartServer()
        {
            // RunWorkerAsync throws if the worker is still running, so a repeat call while it is
            // busy does nothing.
            if (!httpDownloadWorker.IsBusy)
            {
                this.httpDownloadWorker.RunWorkerAsync(HTTP_PORT);//send the worker the port number
            } 
        }

        public void StopServer()
        {
            httpServer.Stop();
        }

        private void HttpDownloadWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            httpServer = new HttpServer.HttpServer();
            fileModule = new HttpFileModule("/", "");
            fileModule.AddDefaultMimeTypes();
            httpServer.Add(fileModule);

            try
            {
                
                // The port arrives boxed in e.Argument from RunWorkerAsync, so it is cast back to
                // int.
                httpServer.Start(IPAddress.Any, (int)e.Argument);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }
        }
       

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Registered properties will call the NotifyPropertyChanged method to help with updating the UI
        /// </summary>
        private void NotifyPropertyChanged(string property)
        {

            // With no subscribers the event is null, so nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        #endregion
    }
}
