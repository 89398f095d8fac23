/*
 * Starts, stops and queries the Windows service named "SharedAccess" through ServiceController,
 * looking it up afresh on every call. Start and stop wait up to 30 seconds for the target state
 * and turn any exception into a logged false result.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace SolriTor
{
    class IcsService
    {
        /// <summary>
        /// Returns null when no installed service has that exact name. Callers then fail on the
        /// null inside their try blocks, or, in IcsServiceStatus, throw to their own caller.
        /// </summary>
        private static ServiceController GetIcsService()
        {
            return ServiceController.GetServices().Where(s => s.ServiceName == "SharedAccess").FirstOrDefault();
        }

        public static bool StartService()
        {
            bool started = true;
            try
            {
                ServiceController service = GetIcsService();
                // A service that is already running is left alone and counts as started.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
                started = false;
            }
            return started;
        }

        public static bool StopService()
        {
            Logger.Instance.Debug("***** Stop ics service");
            bool stopped = true;
            try
            {
                ServiceController service = GetIcsService();
                // An already stopped service, or one whose CanStop is false, reports false rather
                // than true.
                if (service.Status != ServiceControllerStatus.Stopped && service.CanStop)
                {
                    service.Stop();
                    // A timeout here throws and is reported as false, even though Stop was already
                    // requested.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                else
                {
                    stopped = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
                stopped = false;
            }
            return stopped;
        }

        public static ServiceControllerStatus IcsServiceStatus()
        {
            ServiceController service = GetIcsService();
            return service.Status;
        }

        public static bool IsRunning()
        {
            return IcsServiceStatus() == ServiceControllerStatus.Running;
        }
    }
}
