/*
 * Reads every web view row marked pending from the web data store and builds an HTML form from the
 * view's name and the fields it lists. It writes that form to the web views folder under the
 * view's ID, then clears the pending flag and records the generation time. Each view is handled in
 * its own try block, so a view that fails is logged and stays pending while the other views still
 * go through. The row is marked done only after its file is written, so a failed write leaves the
 * view pending for the next call.
 */
using CyneZo;
using MqUtilsNET;

using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MqCenCore
{
    /// <summary>
    /// Generates the pages of the web views that wait for it (nPending = 1 in the web views
    /// table): a form of the view's fields, saved as WebViews/&lt;view ID&gt;.html in the
    /// installation folder.
    /// </summary>
    public class WebViewGenerator
    {
        public const string WEB_VIEWS_TABLE = "tblWebViews";
        public const string FLD_ID = "nID";
        public const string FLD_PROJECT_ID = "nProjectID";
        public const string FLD_NAME = "tName";
        /// <summary>
        /// The IDs of the view's fields, separated by ";".
        /// </summary>
        public const string FLD_FIELDS = "tFields";
        public const string FLD_PENDING = "nPending";
        public const string FLD_GENERATED = "dGenerated";

        private readonly MqCensusSessionCore _session;

        public WebViewGenerator(MqCensusSessionCore session)
        {
            _session = session;
        }

        public static string WebViewsFolder() => Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), "WebViews");

        public void GeneratePending()
        {
            VNDataStore web = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB);
            SQLStatementBuilder pending = new SQLStatementBuilder();
            pending.Select("*", WEB_VIEWS_TABLE);
            pending.AddEqualCondition(FLD_PENDING, 1);
            foreach (DataRow view in web.ExecuteQuery(pending).Tables[0].Rows)
            {
                int id = VNDataRow.GetL(view, FLD_ID);
                try
                {
                    VNProject project = _session.Projects.Get(VNDataRow.GetL(view, FLD_PROJECT_ID));
                    // The name is HTML-encoded once and used in both the title and the heading, so
                    // markup in a view name shows as text.
                    string name = WebUtility.HtmlEncode(VNDataRow.Get(view, FLD_NAME));
                    StringBuilder html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + name + "</title></head><body>\n<h1>" + name + "</h1>\n<form method=\"post\">\n");
                    // Empty entries between delimiters are dropped and each remaining ID becomes a
                    // number through IfNullL. IDs for which GetField returns null are skipped, so
                    // "12;;40" asks for fields 12 and 40, in that order.
                    foreach (Field field in VNDataRow.Get(view, FLD_FIELDS).Split(MultiChoiceValues.DELIMITER).Where(f => f.Trim() != "").Select(f => project.Fields.GetField(f.IfNullL())).Where(f => f != null))
                        html.Append("<label>" + WebUtility.HtmlEncode(field.Caption) + " <input name=\"" + WebUtility.HtmlEncode(field.Name) + "\"></label><br>\n");
                    html.Append("<input type=\"submit\">\n</form>\n</body></html>\n");
                    // CreateDirectory does nothing when the folder exists, and WriteAllText
                    // replaces any earlier page of the same view.
                    Directory.CreateDirectory(WebViewsFolder());
                    File.WriteAllText(Path.Combine(WebViewsFolder(), id + ".html"), html.ToString());

                    SQLStatementBuilder done = new SQLStatementBuilder();
                    done.Start_Update(WEB_VIEWS_TABLE);
                    done.AddUpdateSet(FLD_PENDING, 0);
                    // The generation time is local time, not UTC.
                    done.AddUpdateSet(FLD_GENERATED, DateTime.Now);
                    done.AddEqualCondition(FLD_ID, id);
                    web.ExecuteNonQuery(done);
                    MqEventLog.LogInformation("WebViewGenerator: generated web view " + id);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex, "WebViewGenerator: web view " + id + " could not be generated");
                }
            }
        }
    }
}
