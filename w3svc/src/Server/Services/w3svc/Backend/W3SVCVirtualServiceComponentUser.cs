/*
 * Manages one user's share of a web-hosting service component: each lifecycle override packs the
 * user's site values into a Hashtable and hands it to a w3svc backend, either built in-process or
 * reached over TCP remoting. The constructor caches user, site and component settings and picks
 * the backend, so every later call depends on it. Provision generates the anonymous account
 * password and reads the user's home directory back from the filled Hashtable. Export and Import
 * copy the same user web folder in opposite directions.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using Minonex.Lib.Backend;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;
using Minonex.WVH.ServicePlugin;

namespace Minonex.Services.w3svc.Backend
{
    class W3SVCVirtualServiceComponentUser : VirtualServiceComponentUser
    {
        /// <summary>
        /// Subfolder name inside the export data folder; Export writes to it and Import reads from
        /// it, so both must agree.
        /// </summary>
        private const string c_fs = "userwwwroot";

        W3SvcVSCUConfig config = null;
        string userName, siteName, shortSiteName;
        public int UserID;
        string homedir;
        W3SvcVSCConfig vscConfig;
        Minonex.Services.w3svc.w3svcRemotingInterface m_RemoteObject;
        MinonexBackendLib.MinonexServiceBackend m_eblib_RemoteObject;

        [Import("homedir", PluginType.ServerComponent)]
        StringProperty HomeDirectory = null;

        public W3SVCVirtualServiceComponentUser(VirtualServiceComponentUserData data, IVirtualServiceComponent component, IVirtualService service,
           IVirtualServiceUser vsUser, Minonex.WVH.UserData userData) : base(data, component, service, vsUser, userData)
        {
            vscConfig = ((W3SVCVirtualServiceComponent)component).config;
            userName = userData.UserName;
            siteName = data.SiteName;
            shortSiteName = userData.OUName;
            // HomeDirectory is an imported property and is called here, so the value is fixed when
            // the object is built.
            homedir = HomeDirectory();
            UserID = userData.UserID.ID;
            // In appliance mode both backends run in this process; otherwise they are remoting
            // proxies to the same port on Data.ServerName.
            if (Minonex.WVH.Constants.APPLIANCE_MODE)
            {
                m_RemoteObject = new w3svcBackendServer();
                m_eblib_RemoteObject = new MinonexBackendLib.MinonexServiceBackend();
            }
            else
            {
                m_RemoteObject = (Minonex.Services.w3svc.w3svcRemotingInterface)Activator.GetObject(
                              typeof(Minonex.Services.w3svc.w3svcRemotingInterface),
                                                              "tcp://" + Data.ServerName + ":19638/w3svc");
                m_eblib_RemoteObject = (MinonexBackendLib.MinonexServiceBackend)Activator.GetObject(
                              typeof(MinonexBackendLib.ServiceBackendInterface),
                                                              "tcp://" + Data.ServerName + ":19638/MinonexServiceBackend");

            }

        }

        public override void Provision()
        {
            try
            {
                ActionLog.Info("Provisioning w3svc to user {0} " + userName);
                Hashtable ht = new Hashtable();
                // The account name is the component's base name plus "U#" and the numeric user ID,
                // e.g. base "anon" and ID 42 give "anonU#42"; Destroy sends this same name back.
                config.AnonymousUserName = vscConfig.AnonymousUserName + "U#" + UserID.ToString();
                string AnonUserPassword = GenerateRandomPassword();
                ht.Add("RootDir", homedir);
                ht.Add("SiteName", siteName);
                ht.Add("userName", userName);
                ht.Add("SiteIndex", vscConfig.Index);
                ht.Add("AnonymousUserName", config.AnonymousUserName);
                ht.Add("AnonymousUserPassword", AnonUserPassword);
                ht.Add("CPUrl", vscConfig.CPUrl);
                ht.Add("PreviewURL", vscConfig.PreviewURL);
                ht.Add("SiteURL", vscConfig.URL);
                // The table goes by ref, and the backend returns the "HomeDir" entry read below.
                m_RemoteObject.ProvisionW3SVCUser(ref ht);
                // The URL uses only the part of the user name before '@', e.g. "abc@d" gives the
                // site URL plus "/abc".
                config.URL = vscConfig.URL + "/" + userName.Split('@')[0];
                config.HomeDir = (string)ht["HomeDir"];
            }
            catch (Exception e)
            {
                throw new Exception("Error occured while provisioning w3svc" + e.Message);
            }
        }
        public override void Destroy()
        {
            try
            {
                Hashtable ht = new Hashtable();
                ht.Add("RootDir", homedir);
                ht.Add("userName", userName);
                ht.Add("SiteIndex", vscConfig.Index);
                ht.Add("AnonymousUserName", config.AnonymousUserName);
                m_RemoteObject.DestroyW3SVCUser(ref ht);
            }
            catch (Exception e)
            {
                // Failures are logged as warnings instead of being rethrown.
                ActionLog.Warn("w3svc destroy failed: unable to delete web site user: " + e.Message);
            }

        }

        public override void Start()
        {
            // Start and Stop have no try block, so backend exceptions reach the caller.
            Hashtable ht = new Hashtable();
            ht.Add("userName", userName);
            ht.Add("SiteIndex", vscConfig.Index);
            m_RemoteObject.StartW3SVCUser(ref ht);
        }

        public override void Stop()
        {
            Hashtable ht = new Hashtable();
            ht.Add("userName", userName);
            ht.Add("SiteIndex", vscConfig.Index);
            m_RemoteObject.StopW3SVCUser(ref ht);
        }

        [ExecutionTimeout(ExecutionTimeoutType.Medium)]
        public override void Export(string datafolderpath)
        {
            ActionLog.Info("W3svcVirtualServiceComponentUser :: Export called");
            try
            {
                string shortname = userName.Split('@')[0];

                // Source is the per-user folder under the home directory, named by the part of the
                // user name before '@'; Import uses the same path as its destination.
                string src = string.Format("{0}\\inetpub\\wwwroot\\{1}", homedir, shortname);
                string dest = string.Format("{0}\\{1}", datafolderpath, c_fs);
                // Nothing is excluded from the copy.
                string[] exclude = { };

                m_eblib_RemoteObject.RecursiveDirectoryCopy(src, dest, exclude);
            }
            catch (Exception e)
            {
                ActionLog.Warn("Unable to export file system data. Error: {0}", e.Message);
            }
        }

        [ExecutionTimeout(ExecutionTimeoutType.Medium)]
        public override void Import(string datafolderpath)
        {
            ActionLog.Info("W3svcVirtualServiceComponentUser :: Import called");
            try
            {
                string shortname = userName.Split('@')[0];

                string src = string.Format("{0}\\{1}", datafolderpath, c_fs);
                string dest = string.Format("{0}\\inetpub\\wwwroot\\{1}", homedir, shortname);

                m_eblib_RemoteObject.RecursiveDirectoryCopy(src, dest, null);
            }
            catch (Exception e)
            {
                ActionLog.Warn("Unable to import file system data. Error: ", e.Message);
            }
        }

        string GenerateRandomPassword()
        {
            using (RandomNumberGenerator rGen = RandomNumberGenerator.Create())
            {
                // Starts from the decimal digits of a random value in [0, int.MaxValue), so 1 to
                // 10 digits.
                StringBuilder sbRandom = new StringBuilder(NextRandom(rGen, int.MaxValue).ToString());
                int selectedIndex;

                // Each index is below the current length, so a character is inserted before an
                // existing one and the last character stays an original digit; e.g. "48213" with
                // index 2 becomes "48A213", then '9' and '$' go into 6- and 7-character strings.
                selectedIndex = NextRandom(rGen, sbRandom.Length);
                sbRandom.Insert(selectedIndex, 'A');

                selectedIndex = NextRandom(rGen, sbRandom.Length);
                sbRandom.Insert(selectedIndex, '9');

                selectedIndex = NextRandom(rGen, sbRandom.Length);
                sbRandom.Insert(selectedIndex, '$');

                return sbRandom.ToString();
            }
        }

        /// <summary>
        /// Reduces four random bytes read as an unsigned value modulo maxValue, giving a result in
        /// [0, maxValue); every caller here passes a maxValue of at least 1.
        /// </summary>
        static int NextRandom(RandomNumberGenerator rGen, int maxValue)
        {
            byte[] buffer = new byte[4];
            rGen.GetBytes(buffer);
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxValue);
        }
    }
}
