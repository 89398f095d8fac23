using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Remembers the Wi-Fi network this machine was on before joining a group hotspot, and
    /// reconnects to it after leaving.
    /// </summary>
    public class RecoveryPoint
    {
        private static readonly RecoveryPoint instance = new RecoveryPoint();

        public static RecoveryPoint Instance { get { return instance; } }

        private string savedSsid = "";

        private RecoveryPoint()
        {
        }

        public void SaveConnectionStatus()
        {
            savedSsid = VirtualWifi.GetConnectedHotspot();
            Logger.Instance.Info("connection saved: [" + savedSsid + "]");
        }

        /// <summary>
        /// Nothing is done when no network was saved or it is connected already.
        /// </summary>
        public void RecoverConnectionStatusSync()
        {
            if (savedSsid == "" || savedSsid == VirtualWifi.GetConnectedHotspot())
            {
                return;
            }
            VirtualWifi.ConnectWithOutProfile(savedSsid);
        }
    }
}
