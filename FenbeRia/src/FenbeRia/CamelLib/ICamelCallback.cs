/*
 * Notifies its implementer that a device has sent a backup request.
 */
namespace FenbeRia.CamelLib
{
    public interface ICamelCallback
    {
        void BackupRequestReceived(string ip, string device, object data);
    }
}
