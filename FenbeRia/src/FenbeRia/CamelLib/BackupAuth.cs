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

        // the server-side pairing events (NEED_PIN, SUCCESSED, FAILED, LOCKED, ...) go to onAuthEventHandler;
        // on NEED_PIN the app answers with certifyCenter.BindFrom(e.id, pin)
        private BackupAuth()
        {
            certifyCenter.RegServerEventHandler((sender, e) =>
            {
                if (onAuthEventHandler != null)
                {
                    onAuthEventHandler(sender, e);
                }
            });
        }
    }
}
