using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A web logon: the name it was signed in with and the token the browser presents.
    /// </summary>
    public class ViewSessionLogon
    {
        private readonly MqCensusSessionCore _session;

        internal ViewSessionLogon(MqCensusSessionCore session)
        {
            _session = session;
        }

        public string LogonName { get; set; } = "";
        public string Token { get; set; } = "";

        /// <summary>
        /// Signs the logon out: every view session of its token ends.
        /// </summary>
        public void Remove()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Delete(ViewSessionMgr.VIEW_SESSIONS_TABLE);
            sql.AddEqualCondition(ViewSessionMgr.FLD_TOKEN, Token);
            _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteNonQuery(sql);
        }
    }

    /// <summary>
    /// A web view opened by a web logon, until its expiration.
    /// </summary>
    public class ViewSession
    {
        public ViewSession()
        {
        }

        internal ViewSession(MqCensusSessionCore session, DataRow row)
        {
            ID = VNDataRow.GetL(row, ViewSessionMgr.FLD_ID);
            ProjectName = VNDataRow.Get(row, ViewSessionMgr.FLD_PROJECT_NAME);
            VDName = VNDataRow.Get(row, ViewSessionMgr.FLD_VD_NAME);
            ViewID = VNDataRow.GetL(row, ViewSessionMgr.FLD_VIEW_ID);
            Logon = new ViewSessionLogon(session) { LogonName = VNDataRow.Get(row, ViewSessionMgr.FLD_LOGON_NAME), Token = VNDataRow.Get(row, ViewSessionMgr.FLD_TOKEN) };
        }

        public int ID { get; private set; }
        public string ProjectName { get; set; } = "";
        public string VDName { get; set; } = "";
        public int ViewID { get; set; }
        public ViewSessionLogon Logon { get; set; }
    }

    /// <summary>
    /// The view sessions of the web store.
    /// </summary>
    public class ViewSessionMgr
    {
        public const string VIEW_SESSIONS_TABLE = "tblViewSessions";
        public const string FLD_ID = "nID";
        public const string FLD_PROJECT_NAME = "tProjectName";
        public const string FLD_VD_NAME = "tVDName";
        public const string FLD_VIEW_ID = "nViewID";
        public const string FLD_LOGON_NAME = "tLogonName";
        public const string FLD_TOKEN = "tToken";
        public const string FLD_EXPIRATION = "dExpiration";

        private readonly MqCensusSessionCore _session;

        public ViewSessionMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The view sessions that meet the WHERE condition.
        /// </summary>
        public IEnumerable<ViewSession> Load(string where)
        {
            DataSet ds = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteQuery("SELECT * FROM " + VIEW_SESSIONS_TABLE + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where));
            return ds == null ? new List<ViewSession>() : ds.Tables[0].Rows.Cast<DataRow>().Select(r => new ViewSession(_session, r)).ToList();
        }
    }
}
