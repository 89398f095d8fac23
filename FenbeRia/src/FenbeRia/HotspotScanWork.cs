/*
 * Keeps a shared table of nearby Wi-Fi networks, refreshed by one background worker on the single
 * instance. Each cycle asks VirtualWifi for a scan and keeps the networks whose SSID passes
 * SSIDTranslator.IsSsidAcceptable. It then replaces the table under lockee and calls the callback
 * given to StartHotspotsScan, then waits 30 seconds. Readers take the same lock, so they never see
 * a half-replaced table. StopHotspotsScan drops the callback and requests cancellation, which the
 * worker notices within about a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using loggers;
using NativeWifi;

namespace FenbeRia
{
    public class HotspotScanWork
    {
        public delegate void HotspotScanCompleteDelegate();

        private static readonly HotspotScanWork instance = new HotspotScanWork();
        private readonly BackgroundWorker hotspotsScanWorker;
        /// <summary>
        /// Keyed by SSID text and guarded by lockee.
        /// </summary>
        private Dictionary<string, Wlan.WlanAvailableNetwork> hotSpots = new Dictionary<string, Wlan.WlanAvailableNetwork>();
        private object lockee = new object();

        /// <summary>
        /// The scan callback copies this into a local before the null check. A concurrent
        /// StopHotspotsScan setting it to null therefore cannot cause a null call between the check
        /// and the call.
        /// </summary>
        private HotspotScanCompleteDelegate OnHotspotScanComplete { get; set; }

        private HotspotScanWork()
        {
            hotspotsScanWorker = new BackgroundWorker();
            hotspotsScanWorker.WorkerSupportsCancellation = true;
            hotspotsScanWorker.DoWork += new DoWorkEventHandler(HotpotScanWorkerDoWork);
            hotspotsScanWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(HotspotScanWorkerComplete);
        }

        public static HotspotScanWork Instance
        {
            get
            {
                return instance;
            }
        }

        public void StartHotspotsScan(HotspotScanCompleteDelegate cb)
        {
            // A call made while the worker is already running is ignored, and the earlier callback
            // stays in place.
            if (hotspotsScanWorker != null && !hotspotsScanWorker.IsBusy)
            {
                this.OnHotspotScanComplete = cb;
                hotspotsScanWorker.RunWorkerAsync();
            }
        }

        public void StopHotspotsScan()
        {
            if (hotspotsScanWorker.IsBusy)
            {
                // Because the callback is cleared first, a scan result arriving during shutdown
                // still updates the table but notifies no one.
                this.OnHotspotScanComplete = null;
                hotspotsScanWorker.CancelAsync();
            }
        }

        public string[] GetHotspotsScanned()
        {
            string[] result = new string[0];
            lock (lockee)
            {
                // ToArray copies the keys, so the returned array does not change with later scans.
                result = hotSpots.Keys.ToArray();
            }
            return result;
        }

        public Wlan.WlanAvailableNetwork GetHotspotStruct(String ssid)
        {
            lock (lockee)
            {
                if (hotSpots.ContainsKey(ssid))
                {
                    return hotSpots[ssid];
                }
                // An SSID not in the table yields a default-valued struct, not an exception.
                return new Wlan.WlanAvailableNetwork();
            }
        }
        //////////////////////////////   scan thread  ////////////////////////////

        private void HotpotScanWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            loger.Instance.Info("HotspotScanWorker enter");
            int sleepSeconds;
            while (true)
            {
                if (hotspotsScanWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                VirtualWifi.BeginScanHotspots(delegate(Wlan.WlanAvailableNetwork[] array)
                {
                    Dictionary<string, Wlan.WlanAvailableNetwork> tmpNetworks = new Dictionary<string, Wlan.WlanAvailableNetwork>();
                    foreach (Wlan.WlanAvailableNetwork network in array)
                    {
                        string ssid = VirtualWifi.GetStringForSSID(network.dot11Ssid);
                        if (SSIDTranslator.IsSsidAcceptable(ssid))
                        {
                            // If two networks report the same SSID, the later one in the array
                            // replaces the earlier one.
                            tmpNetworks[ssid] = network;
                        }
                    }
                    // exchange
                    lock (lockee)
                    {
                        // Clearing and refilling inside one lock drops networks missing from this
                        // scan.
                        hotSpots.Clear();
                        foreach (string key in tmpNetworks.Keys)
                        {
                            hotSpots[key] = tmpNetworks[key];
                        }
                    }
                    HotspotScanCompleteDelegate cb = OnHotspotScanComplete;
                    if (cb != null)
                    {
                        cb();
                    }

                });
                // Sleeps in one-second steps so that a cancel is seen quickly. This break only
                // leaves the for loop, and the while loop's own check then ends the worker.
                for (sleepSeconds = 0; sleepSeconds < 30; sleepSeconds++)
                {
                    // sleep 30 seconds while can be break in the way
                    if (hotspotsScanWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
            loger.Instance.Info("HotspotScanWorker exit");
        }

        private void HotspotScanWorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception in the scan loop ends scanning. It is only logged here, and another
            // StartHotspotsScan is needed to resume.
            if (e.Error != null)
            {
                loger.Instance.Error(e.Error.Message);
            }
            else if (e.Cancelled)
            {
                loger.Instance.Debug("hotspot scan canceled");
            }
        }

    }
}
