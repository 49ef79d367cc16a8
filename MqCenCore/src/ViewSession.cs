using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.Specialized;
using System.Web;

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
            Logon = new ViewSessionLogon(null);
        }

        internal ViewSession(MqCensusSessionCore session, DataRow row)
        {
            ID = VNDataRow.GetL(row, ViewSessionMgr.FLD_ID);
            ProjectName = VNDataRow.Get(row, ViewSessionMgr.FLD_PROJECT_NAME);
            VDName = VNDataRow.Get(row, ViewSessionMgr.FLD_VD_NAME);
            ViewID = VNDataRow.GetL(row, ViewSessionMgr.FLD_VIEW_ID);
            Expiration = DateTime.TryParse(VNDataRow.Get(row, ViewSessionMgr.FLD_EXPIRATION), out DateTime expiration) ? expiration : (DateTime?)null;
            Logon = new ViewSessionLogon(session) { LogonName = VNDataRow.Get(row, ViewSessionMgr.FLD_LOGON_NAME), Token = VNDataRow.Get(row, ViewSessionMgr.FLD_TOKEN) };
        }

        public int ID { get; private set; }
        public string ProjectName { get; set; } = "";
        public string VDName { get; set; } = "";
        public int ViewID { get; set; }
        /// <summary>
        /// Null for a session that does not expire.
        /// </summary>
        public DateTime? Expiration { get; set; }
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

        /// <summary>
        /// The live sessions of the logon token, the logon's own first.
        /// </summary>
        public List<ViewSession> Find(string token)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(FLD_TOKEN, token);
            return Load(sql.WhereCondition).Where(s => s.Expiration == null || s.Expiration > DateTime.Now).OrderBy(s => s.ID).ToList();
        }

        /// <summary>
        /// A new session of the logon of an existing one, for the view, in the logon's next free
        /// virtual directory; null when there is no view or it cannot be saved.
        /// </summary>
        public ViewSession Create(ViewSession logonSession, WebView view, HttpRequestBase request)
        {
            if (view == null) return null;
            ViewSession viewSession = new ViewSession { ProjectName = view.Project.Name, ViewID = view.ID, VDName = new VirtualDir(_session).GetNextAvailable(logonSession, null) };
            return Add(viewSession, logonSession.Logon.LogonName, logonSession.Logon.Token, logonSession.Expiration);
        }

        internal ViewSession Add(ViewSession viewSession, string logonName, string token, DateTime? expiration)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Insert(VIEW_SESSIONS_TABLE);
            sql.AddUpdateSet(FLD_PROJECT_NAME, viewSession.ProjectName);
            sql.AddUpdateSet(FLD_VD_NAME, viewSession.VDName);
            sql.AddUpdateSet(FLD_VIEW_ID, viewSession.ViewID);
            sql.AddUpdateSet(FLD_LOGON_NAME, logonName);
            sql.AddUpdateSet(FLD_TOKEN, token);
            sql.AddUpdateSet(FLD_EXPIRATION, expiration);
            int id = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteScalar(sql).IfNullL();
            SQLStatementBuilder added = new SQLStatementBuilder();
            added.AddEqualCondition(FLD_ID, id);
            return id > 0 ? Load(added.WhereCondition).FirstOrDefault() : null;
        }
    }

    /// <summary>
    /// The virtual directories that a logon's views open in: connect1, connect2 and so on, one
    /// per live view session of the logon.
    /// </summary>
    public class VirtualDir
    {
        private readonly MqCensusSessionCore _session;

        public VirtualDir(MqCensusSessionCore session)
        {
            _session = session;
        }

        public string GetNextAvailable(ViewSession logonSession, object unused)
        {
            List<string> taken = new ViewSessionMgr(_session).Find(logonSession.Logon.Token ?? "").Select(s => s.VDName).ToList();
            int n = 1;
            while (taken.Contains(ExternalLogon.DEFAULT_VD + n)) n++;
            return ExternalLogon.DEFAULT_VD + n;
        }
    }

    /// <summary>
    /// The address of a view in a view session's virtual directory.
    /// </summary>
    public class ViewSessionDispatcher
    {
        private readonly MqCensusSessionCore _session;
        private readonly HttpRequest _request;

        public ViewSessionDispatcher(MqCensusSessionCore session, HttpRequest request)
        {
            _session = session;
            _request = request;
        }

        public string URL(WebView view, ViewSession viewSession, string qs) => URL(viewSession.VDName, view?.ID ?? viewSession.ViewID, qs);

        public string URL(ViewSession viewSession, string qs) => URL(viewSession.VDName, viewSession.ViewID, qs);

        private string URL(string vd, int viewID, string qs) => _request.Url.GetLeftPart(UriPartial.Authority) + "/" + vd + "/WebViews/" + viewID + ".html" + (string.IsNullOrEmpty(qs) ? "" : "?" + qs);
    }

    /// <summary>
    /// A link to a web view: the view's name (query View) and the logon token.
    /// </summary>
    public class WebViewURL
    {
        public const string QS_VIEW = "View";

        public WebViewURL(HttpRequestBase request)
        {
            ViewName = request.QueryString[QS_VIEW] ?? "";
            Token = SecurityToken.Get(request);
        }

        public string ViewName { get; }
        public string Token { get; }

        /// <summary>
        /// Null when there is no view of that name.
        /// </summary>
        public WebView GetView(MqCensusSessionCore session) => WebView.Find(session, ViewName);

        /// <summary>
        /// The query without the view's name and the token, which the view's address replaces.
        /// </summary>
        public string BuildQSLinkToView(string qs, WebView view)
        {
            if (view == null) return qs;
            NameValueCollection values = HttpUtility.ParseQueryString(qs);
            values.Remove(QS_VIEW);
            values.Remove(SecurityToken.TOKEN_NAME);
            return values.ToString();
        }
    }

    /// <summary>
    /// A web view of a project: a row of the web views table.
    /// </summary>
    public class WebView
    {
        public WebView(VNProject project, int viewID)
        {
            Project = project;
            ID = viewID;
        }

        public int ID { get; }
        public VNProject Project { get; }

        public WebViewAttributeCollection Attributes => new WebViewAttributeCollection(this);

        /// <summary>
        /// The view's row of the web views table; null when there is none.
        /// </summary>
        internal DataRow Row()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", WebViewGenerator.WEB_VIEWS_TABLE);
            sql.AddEqualCondition(WebViewGenerator.FLD_ID, ID);
            return Project.Session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteQuery(sql)?.Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
        }

        internal static WebView Find(MqCensusSessionCore session, string name)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(WebViewGenerator.FLD_ID + ", " + WebViewGenerator.FLD_PROJECT_ID, WebViewGenerator.WEB_VIEWS_TABLE);
            sql.AddEqualCondition(WebViewGenerator.FLD_NAME, name);
            DataRow row = session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteQuery(sql)?.Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
            VNProject project = row == null ? null : session.Projects.Get(VNDataRow.GetL(row, WebViewGenerator.FLD_PROJECT_ID));
            return project == null ? null : new WebView(project, VNDataRow.GetL(row, WebViewGenerator.FLD_ID));
        }
    }
}
