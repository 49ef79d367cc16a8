/*
 * Creates or extends the mail store's three tables through the shared CreateTable. A repeat run
 * only adds columns that a table lacks and never drops or changes existing ones. ForceSetup calls
 * it after the connector rules.
 */
using CyneZo;

namespace MqCenCore
{
    public partial class ApplicationSetup
    {
        /// <summary>
        /// The mail store's tables of the mail integrations, the messages they have seen and the
        /// outgoing queue.
        /// </summary>
        private static void SetupMailIntegrations(MqCensusSessionCore session)
        {
            VNDataStore mail = session.DataStore(VNDataStore.DataStoreType.Mail);
            // COLLATE NOCASE on tEMailAddress makes comparisons and lookups on the address ignore
            // letter case.
            CreateTable(mail, MailTables.INTEGRATIONS, new[] { "nID INTEGER PRIMARY KEY AUTOINCREMENT", "nProjectID INTEGER", "tName TEXT", "tEMailAddress TEXT COLLATE NOCASE",
                "nProtocol INTEGER", "tHostname TEXT", "nPort INTEGER", "nUseSSL INTEGER", "tMailbox TEXT", "tPassword TEXT", "nEnabled INTEGER", "dTimeStamp DATETIME",
                "tLastProcessedEmailUID TEXT", "nConfigurationItemID INTEGER" });
            CreateTable(mail, MailTables.SEEN_UIDS, new[] { "nIntegrationID INTEGER", "tUID TEXT", "dReceived DATETIME", "nFailed INTEGER DEFAULT 0" });
            CreateTable(mail, MailTables.QUEUE, new[] { "nId INTEGER PRIMARY KEY AUTOINCREMENT", "nProjectID INTEGER", "nEMailID INTEGER DEFAULT 0", "tFrom TEXT",
                "tRecipients TEXT", "tCC TEXT", "tBCC TEXT", "tSubject TEXT", "tBody TEXT", "nHTMLBody INTEGER DEFAULT 0", "tAttachments TEXT", "tReplyTo TEXT",
                "nRequireReceipt INTEGER DEFAULT 0", "nRetries INTEGER DEFAULT 0", "bSent INTEGER DEFAULT 0", "dTimeStampProcessed DATETIME" });
        }
    }
}
