using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.IO;

namespace MqCenCore
{
    /// <summary>
    /// A session on the installation's data stores. The session file holds "Name=Value" lines:
    /// one per store type with its database file (relative to the file's folder), and PublicURL.
    /// </summary>
    public class MqCensusSessionCore
    {
        public const string KEY_PUBLIC_URL = "PublicURL";

        private string _publicURL = "";

        public string User { get; private set; }

        public VNDataStoreCollection DataStores { get; private set; }

        private VNProjectCollection _projects;

        /// <summary>
        /// Read from the projects table when first asked for.
        /// </summary>
        public VNProjectCollection Projects => _projects ?? (_projects = new VNProjectCollection(this));

        public ConfigurationItemManager Settings { get; private set; }

        private UserAccountCollection _userAccounts;

        public UserAccountCollection UserAccounts => _userAccounts ?? (_userAccounts = new UserAccountCollection(this));

        public VNLocationCollection Locations => new VNLocationCollection(this);

        public OrganizationCollection Organizations => new OrganizationCollection(this);

        public ConfigurationItemCollection ConfigurationItems => new ConfigurationItemCollection(this);

        public VIZOREdition Edition { get; } = new VIZOREdition();

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Opens the stores named in the session file. False, with the reason logged, when the
        /// file is missing or names no DTS store. The key is passed on as given.
        /// </summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string key)
        {
            try
            {
                if (!File.Exists(cenSessionFile))
                {
                    MqEventLog.LogWarning("OpenTrustedSession: the session file " + cenSessionFile + " does not exist");
                    return false;
                }
                string folder = Path.GetDirectoryName(Path.GetFullPath(cenSessionFile));
                VNDataStoreCollection stores = new VNDataStoreCollection();
                foreach (KeyValuePair<string, string> value in VNLogonInfoFile.ReadValues(cenSessionFile))
                {
                    if (value.Key == KEY_PUBLIC_URL)
                        _publicURL = value.Value;
                    else if (Enum.TryParse(value.Key, out VNDataStore.DataStoreType type))
                        stores.Add(new VNDataStore(type, Path.Combine(folder, value.Value)));
                }
                if (stores.Get(VNDataStore.DataStoreType.DATASTORE_DTSDB) == null)
                {
                    MqEventLog.LogWarning("OpenTrustedSession: the session file " + cenSessionFile + " names no DTS store");
                    return false;
                }
                User = user;
                DataStores = stores;
                Settings = new ConfigurationItemManager(this);
                IsOpen = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return IsOpen;
        }

        /// <summary>
        /// A trusted session as the service user of the installation's logon info file; null when
        /// it does not open.
        /// </summary>
        public static MqCensusSessionCore OpenServiceSession()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            return session.OpenTrustedSession(liFile.User, liFile.CenSessionFile, VNLogonInfoFile.CenSessionKey) ? session : null;
        }

        public void CloseSession()
        {
            IsOpen = false;
        }

        /// <summary>
        /// The address the web app is served at, ending in "/".
        /// </summary>
        public string PublicURL()
        {
            return _publicURL.EndsWith("/") ? _publicURL : _publicURL + "/";
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type) => DataStores.Get(type);

        public VNProject OpenProject(VNProject.ProjTemplate template) => Projects.Get(template);

        public VNProject OpenProject(int projectID) => Projects.Get(projectID);

        public VNProject OpenProject(int projectID, bool open) => Projects.Get(projectID);

        public VNProject OpenProject(string projectName) => Projects.Get(projectName);

        public VNProject OpenProject(string projectName, bool open) => Projects.Get(projectName);
    }
}
