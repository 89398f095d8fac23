/*
 * Wraps one user record, keyed by the remote id given at construction, behind IUser, and reads or
 * writes it through a UserManager opened for the host id. Each query fetches the record again, so
 * a missing record reads as not existing, neither server nor client, and as an empty pin.
 */
namespace DravoTix
{
    class UserProxy : IUser
    {
        protected string _id = "";
        protected IUserManager _usrMgr;

        public UserProxy(string remote_id, string host_id)
        {
            _id = remote_id;
            _usrMgr = new UserManager(host_id);
        }

        public bool IsExist()
        {
            User usr = _usrMgr.Get(_id);
            return usr != null;
        }

        public bool IsServer()
        {
            User usr = _usrMgr.Get(_id);
            if (usr == null)
            {
                return false;
            }
            return usr.IsServer();
        }

        public bool IsClient()
        {
            User usr = _usrMgr.Get(_id);
            if (usr == null)
            {
                return false;
            }
            return usr.IsClient();
        }

        public bool Delete()
        {
            return _usrMgr.Delete(_id);
        }

        /// <summary>
        /// Acts as an upsert: an existing record is replaced through Update, otherwise Insert
        /// creates it, and the manager's result is returned.
        /// </summary>
        public bool Add(UserType type, string pin)
        {
            if (IsExist())
            {
                return _usrMgr.Update(new User(_id, type, pin));
            }
            else
            {
                return _usrMgr.Insert(new User(_id, type, pin));
            }  
        }

        public string GetPin()
        {
            User user = _usrMgr.Get(_id);

            if (user == null)
            {
                return "";
            }
            else
            {
                return user.pin;
            }
        }
    }
}
