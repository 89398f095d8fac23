/*
 * Runs one embedded HTTP server on a background worker. StartServer passes the port to the worker,
 * and the worker builds a server, adds the file module, the camel module and a show module, then
 * listens on every interface. Log output from the server goes to the application logger at debug
 * level. StopServer stops the server that the last worker run created, so StartServer has to have
 * run first.
 */
using System;
using System.Linq;
using System.Net;
using System.ComponentModel;
using HttpServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HttpServer.HttpModules;



using FenbeRia.HttpUtilities;
using FenbeRia.CamelLib;

namespace FenbeRia
{
    public class DmHttpServer : INotifyPropertyChanged
    {
        #region Construction And Finalization
       
        /// <summary>
        /// The instance is created when the class is first initialized, and the private constructor
        /// keeps it the only instance.
        /// </summary>
        private static readonly DmHttpServer instance = new DmHttpServer();
        
        public static DmHttpServer Instance
        {
            get
            {
                return instance;
            }
        }
        
        private readonly int HTTP_PORT = 9876;
        
        private readonly BackgroundWorker httpDownloadWorker = new BackgroundWorker();
        
        private HttpServer.HttpServer server;
        private FileModule fileModule;
        private HttpCamelModule camelModule;
        
        private DmHttpServer(){
        	
            this.httpDownloadWorker.DoWork += new DoWorkEventHandler(this.HttpDownloadWorkerDoWork);
        }
        #endregion
        
        public void StartServer(){
        	// RunWorkerAsync throws if the worker is still busy, so this check turns a repeated
        	// call during a run into a no-op.
        	if(!this.httpDownloadWorker.IsBusy){
        		this.httpDownloadWorker.RunWorkerAsync(this.HTTP_PORT);
        	}
        }
        
        public void StopServer()
        {
        	server.Stop();
        }
        
        private void HttpDownloadWorkerDoWork(object sender, DoWorkEventArgs e)
        {   
        	
	
			// A server left listening by an earlier start is stopped first, so that the new one can
			// bind and StopServer reaches the one that listens.
			if (server != null)
			{
				server.Stop();
			}

			// Handling HTTP requests
			server = new HttpServer.HttpServer();
			server.LogWriter = new HttpLogWriter();


			
			
			
			fileModule = new HttpFileModule("/","Raltero-Download/web");
			fileModule.AddDefaultMimeTypes();
        	server.Add(fileModule);
        	
        	
        	
        	// The shared Camel object is created before the camel module is added, because that
        	// module's backup handling reaches it through Camel.getCamel.
        	Camel.CreateCamel();
        	camelModule = new HttpCamelModule();
        	server.Add(camelModule);
        	
        	// The show module is given the same root path and directory as the file module.
        	HttpShowModule showModule = new HttpShowModule("/","Raltero-Download/web");
        	server.Add(showModule);
        	
			
			try{
				// The port comes in as the worker argument, boxed from HTTP_PORT. A failure to
				// start, such as a port already in use, is only logged, so callers of StartServer
				// see no error.
				server.Start(IPAddress.Any, (int)e.Argument);
			}catch(Exception ex){
				Logger.Instance.Error(ex.Message);
			}
        }
        
        private class HttpLogWriter : ILogWriter
		{
			public void Write(object source, LogPrio priority, string message)
			{
				Logger.Instance.Debug(message);
			}
		}
		
		#region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        
        private void NotifyPropertyChanged(String property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion
    }
}
