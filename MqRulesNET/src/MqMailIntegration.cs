using CyneZo;
using MqCenCore;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqRulesNET
{
    /// <summary>
    /// A mailbox as the POP3 reader sees it.
    /// </summary>
    public interface IMqMailIntegration
    {
        string Hostname { get; }
        int Port { get; }
        bool UseSSL { get; }
        string Mailbox { get; }
        string Password { get; }
        string Name { get; }
        string EMailAddress { get; }
        /// <summary>
        /// When the last processed mail was received (UTC).
        /// </summary>
        DateTime TimeStamp { get; }
        bool EmailHasBeenRecentlySeen(string uidl, DateTime receivedUtc, DateTime headerDate);
    }

    /// <summary>
    /// Where an integrity check of a mailbox got to.
    /// </summary>
    public interface IMqMailIntegritySettings
    {
        DateTime LastDateProcessed { get; set; }
        string LastUIDProcessed { get; set; }
    }

    /// <summary>
    /// A mailbox that a project reads its incoming mail from, over IMAP or POP3: a row of the
    /// mail store's integrations table. The mails it has seen are kept by their UID (IMAP) or
    /// UIDL (POP3).
    /// </summary>
    public class MqMailIntegration : IMqMailIntegration
    {
        public enum MailProtocol
        {
            IMAP = 1,
            POP3 = 2
        }

        internal MqMailIntegration(VNProject project, DataRow row)
        {
            Project = project;
            ID = VNDataRow.GetL(row, "nID");
            Name = VNDataRow.Get(row, "tName");
            EMailAddress = VNDataRow.Get(row, "tEMailAddress");
            Protocol = (MailProtocol)VNDataRow.GetL(row, "nProtocol");
            Hostname = VNDataRow.Get(row, "tHostname");
            Port = VNDataRow.GetL(row, "nPort");
            UseSSL = VNDataRow.GetL(row, "nUseSSL") == 1;
            Mailbox = VNDataRow.Get(row, "tMailbox");
            Password = VNDataRow.Get(row, "tPassword");
            Enabled = VNDataRow.GetL(row, "nEnabled") == (int)YesNo.Values.Yes;
            TimeStamp = DateTime.TryParse(VNDataRow.Get(row, "dTimeStamp"), out DateTime timeStamp) ? DateTime.SpecifyKind(timeStamp, DateTimeKind.Utc) : DateTime.MinValue;
            LastProcessedEmailUID = VNDataRow.Get(row, "tLastProcessedEmailUID");
            ConfigurationItemID = VNDataRow.GetL(row, "nConfigurationItemID");
        }

        public VNProject Project { get; }
        public int ID { get; }
        public string Name { get; }
        public string EMailAddress { get; }
        public MailProtocol Protocol { get; }
        public string Hostname { get; }
        public int Port { get; }
        public bool UseSSL { get; }
        public string Mailbox { get; }
        public string Password { get; }
        public bool Enabled { get; }
        public DateTime TimeStamp { get; private set; }
        public object LastProcessedEmailUID { get; private set; }
        /// <summary>
        /// The configuration record of the OAuth2 sign-in; 0 for a password.
        /// </summary>
        public int ConfigurationItemID { get; }

        private VNDataStore Store => Project.DataStore(VNDataStore.DataStoreType.Mail);

        public bool EmailHasBeenRecentlySeen(string uidl, DateTime receivedUtc, DateTime headerDate)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("COUNT(*)", MailTables.SEEN_UIDS);
            sql.AddEqualCondition("nIntegrationID", ID);
            sql.AddEqualCondition("tUID", uidl);
            return Store.ExecuteScalar(sql).IfNullL() > 0;
        }

        /// <summary>
        /// Keeps the message as seen, so that it is not processed again.
        /// </summary>
        public void MarkRecentlySeenEmail(string uid, DateTime receivedUtc) => AddSeen(uid, receivedUtc, false);

        /// <summary>
        /// Keeps the message as seen and failed: it is not tried again.
        /// </summary>
        public void MarkRecentlySeenEmailAsFailed(string uid) => AddSeen(uid, DateTime.UtcNow, true);

        private void AddSeen(string uid, DateTime receivedUtc, bool failed)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Insert(MailTables.SEEN_UIDS);
            sql.AddUpdateSet("nIntegrationID", ID);
            sql.AddUpdateSet("tUID", uid);
            sql.AddUpdateSet("dReceived", receivedUtc);
            sql.AddUpdateSet("nFailed", failed ? 1 : 0);
            Store.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Keeps the UID of the last processed message and, when given, when it was received.
        /// </summary>
        public void SetLastProcessed(string uid, DateTime timeStamp)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(MailTables.INTEGRATIONS);
            sql.AddUpdateSet("tLastProcessedEmailUID", uid);
            if (timeStamp > DateTime.MinValue) sql.AddUpdateSet("dTimeStamp", timeStamp);
            sql.AddEqualCondition("nID", ID);
            Store.ExecuteNonQuery(sql);
            LastProcessedEmailUID = uid;
            if (timeStamp > DateTime.MinValue) TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// A project's mail integrations by ID.
    /// </summary>
    public class MqMailIntegrationCollection
    {
        private readonly Dictionary<int, MqMailIntegration> _items = new Dictionary<int, MqMailIntegration>();

        internal void Add(MqMailIntegration integration) => _items[integration.ID] = integration;

        public int[] Keys => _items.Keys.ToArray();

        public object GetItem(int id) => _items.TryGetValue(id, out MqMailIntegration integration) ? integration : null;

        internal IEnumerable<MqMailIntegration> Items => _items.Values;
    }

    public class MqMailIntegrationManager
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public object GetMailIntegrations()
        {
            MqMailIntegrationCollection integrations = new MqMailIntegrationCollection();
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", MailTables.INTEGRATIONS);
            sql.AddEqualCondition("nProjectID", _project.ID);
            DataSet ds = _session.DataStore(VNDataStore.DataStoreType.Mail).ExecuteQuery(sql);
            foreach (DataRow row in ds?.Tables[0].Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                integrations.Add(new MqMailIntegration(_project, row));
            return integrations;
        }

        /// <summary>
        /// The project's integration of that address; null when there is none.
        /// </summary>
        public object GetMailIntegration(string emailAddress)
        {
            return ((MqMailIntegrationCollection)GetMailIntegrations()).Items.FirstOrDefault(i => string.Equals(i.EMailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
        }
    }
}
