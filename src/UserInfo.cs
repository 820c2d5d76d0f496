namespace BranoRa
{
    /// <summary>
    /// The signed-in user, whose name and key sign saved chart files. Nobody is signed in until
    /// SetUserInfo is called; Changed fires on each change.
    /// </summary>
    public class UserInfo
    {
        public delegate void ChangedDelegate(object sender);
        public event ChangedDelegate Changed;

        private static readonly UserInfo instance = new UserInfo();
        private readonly object _sync = new object();
        private string _user = "";
        private string _key = "";

        private UserInfo()
        {
        }

        public static UserInfo Instance { get { return instance; } }

        public void GetUserInfo(out string user, out string key)
        {
            lock (_sync)
            {
                user = _user;
                key = _key;
            }
        }

        public void SetUserInfo(string user, string key)
        {
            lock (_sync)
            {
                _user = user ?? "";
                _key = key ?? "";
            }
            if (Changed != null)
                Changed(this);
        }
    }
}
