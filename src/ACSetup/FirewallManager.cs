using System;
using NetFwTypeLib;

namespace ACSetup
{
    /// <summary>
    ///   Adds an application to the Windows Firewall's authorized applications
    /// </summary>
    internal class FirewallManager
    {
        private static readonly FirewallManager _instance = new FirewallManager();

        public static FirewallManager Instance
        {
            get { return _instance; }
        }

        private FirewallManager()
        {
        }

        /// <summary>
        ///   authorize an application in the current firewall profile
        /// </summary>
        /// <param name="applicationPath">path of the application's image file</param>
        /// <param name="name">name of the exception</param>
        public void GrantAuthorization(string applicationPath, string name)
        {
            INetFwMgr manager = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            INetFwProfile profile = manager.LocalPolicy.CurrentProfile;
            if (profile.ExceptionsNotAllowed)
            {
                return;
            }

            foreach (INetFwAuthorizedApplication authorized in profile.AuthorizedApplications)
            {
                if (string.Equals(authorized.ProcessImageFileName, applicationPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            INetFwAuthorizedApplication application = (INetFwAuthorizedApplication)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication"));
            application.Name = name;
            application.ProcessImageFileName = applicationPath;
            profile.AuthorizedApplications.Add(application);
        }
    }
}
