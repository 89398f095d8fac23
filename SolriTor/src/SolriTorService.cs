/*
 * Runs the program as a Windows service. Main hands a SolriTor instance to ServiceBase.Run, and
 * the constructor sets the service name and stop, shutdown and pause capabilities and creates the
 * CmdServer. OnStart binds the native library before starting the CmdServer, and OnStop stops the
 * CmdServer before releasing the library.
 */
using System.ServiceProcess;

namespace SolriTor
{
    public class SolriTor:ServiceBase
    {
        private CmdServer cmdServer;
        public SolriTor()
        {
            Logger.Instance.Info("SolriTor() Start");

            ServiceName = CmdServer.SERVICE_NAME;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = true;
            AutoLog = true;

            cmdServer = new CmdServer();

            Logger.Instance.Info("SolriTor() End");
        }

        public static void Main()
        {
            Logger.Instance.Debug("Main() Start");
            System.ServiceProcess.ServiceBase.Run(new SolriTor());
            Logger.Instance.Debug("Main() End");
        }
        protected override void OnStart(string[] args)
        {
            RalteroDll.Open();
            cmdServer.Start();
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            Logger.Instance.Info("service on stop reason:" + ExitCode.ToString());
            cmdServer.Stop();

            base.OnStop();

            RalteroDll.Close();
        }

        private void InitializeComponent()
        {
            this.ServiceName = "SolriTor";
        }

 

    }
}
