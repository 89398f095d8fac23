using DravoTix;

namespace FenbeRia.CamelLib
{
    public class BackupAuth
    {
        private static BackupAuth instance = new BackupAuth();

        public static BackupAuth Instance
        {
            get { return instance; }
        }

        public DravoTix.AuthEventHandleDelegate onAuthEventHandler { get; set; }

        public IAuth certifyCenter = AuthServiceProvider.Create(Utilities.GetImei());
    }
}
