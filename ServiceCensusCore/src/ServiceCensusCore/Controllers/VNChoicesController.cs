/*
 * Serves choice lists for project fields over HTTP. Each action takes the per-request census
 * session from WebSessionProxy and reads the project ID from the "Proj" query value. It then
 * locates a ChoiceTable either from a field ID ("FID") or from a table name and data store type
 * given in the query ("TBL", "DS"). GetSQL returns the generated SQL text, GetValues returns JSON
 * built by ChoiceListUtils, and GetValues_Simple runs the SQL on the table's data store and
 * serializes the result. GetChoiceID and GetChoiceName translate between a choice's name and its
 * ID. Successful requests end with WebSessionProxy.OnEndRequest, exceptions are logged and close
 * the proxied session, and every action returns an empty string when it has no result.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace ServiceCensusCore.Controllers
{
    public class VNChoicesController : System.Web.Mvc.Controller
    {
        private const string SESSION_VAR_VEC_SESSION = "VecSessionCore";
        private const string QS_FLD_ID = "FID";
        private const string QS_USER_CONTEXT = "UN";

        /// <summary>
        /// Shared by all requests and passed as the default context queries to
        /// ChoiceListUtils.GetSQLForChoiceTable; nothing in this class adds entries to it.
        /// </summary>
        private static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();

        /// <summary>
        /// Reachable without authentication, but still needs a session from WebSessionProxy;
        /// without one it logs a warning and returns "".
        /// </summary>
        [System.Web.Mvc.AllowAnonymous]
        public string GetSQL()
        {
            string sql = "";

            try
            {
                MqCensusSessionCore census = MqCenCore.WebSessionProxy.Get(Request);
                if (census != null)
                {
                    int projID = 0;
                    // ResolveProjectFromURL fails only when reading the value throws; otherwise
                    // the project is opened with whatever ID was parsed.
                    if (ResolveProjectFromURL(Request, ref projID))
                    {
                        VNProject proj = census.OpenProject(projID,false);

                        CyneZo.ChoiceTable choiceTable = LoadChoiceTable(proj, Request);
                        if (choiceTable != null)
                        {
                            // recID is passed by reference to GetSQLForChoiceTable, but its value
                            // is not used afterwards here.
                            int recID = 0;
                            var sqlStatement =  ChoiceListUtils.GetSQLForChoiceTable(census, proj, choiceTable, Request.QueryString, _defaultContextQueries, ref recID);

                            if (sqlStatement != null)
                            {
                                sql = sqlStatement.GetSQL();
                            }
                        }
                        // Closes the project opened above before the request ends. If an exception
                        // occurs first, this is skipped and the catch closes the whole proxied
                        // session instead.
                        proj.Close();
                    }

                    MqCenCore.WebSessionProxy.OnEndRequest(Request);

                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                MqCenCore.WebSessionProxy.Close(Request);
            }

            return sql;
        }

        /// <summary>
        /// Tries the field's choice table first, then a table named in the query string. Returns
        /// null when neither applies or when loading throws; the exception is logged, not rethrown.
        /// </summary>
        static CyneZo.ChoiceTable LoadChoiceTable(VNProject proj, HttpRequestBase request)
        {
            CyneZo.ChoiceTable choiceTable = null;
            try
            {
                int fldID = MqCenUtils.IfNullL(request.QueryString.Get(QS_FLD_ID));

                // LoadChoiceTable will load only if id is not 0
                choiceTable = LoadChoiceTable(proj, fldID);

                // if we haven't loaded the fields choice table, and they entered a table and DS name manually. Load those.
                if (choiceTable == null)
                {
                    choiceTable = LoadChoiceTableFromQS(proj, request);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return choiceTable;
        }

        /// <summary>
        /// Returns null for zero or negative IDs, for unknown fields, and for fields whose
        /// choice-table data store type is NOT_EXIST.
        /// </summary>
        static CyneZo.ChoiceTable LoadChoiceTable(VNProject proj, int fldID)
        {
            CyneZo.ChoiceTable choiceTable = null;

            try
            {
                CyneZo.Field fld = null;
                if (fldID > 0)
                {
                    fld = proj.Fields.GetField(fldID);
                    if (fld != null && fld.ChoiceTable_DSType != CyneZo.VNDataStore.DataStoreType.NOT_EXIST)
                    {
                        choiceTable = fld.ChoiceValues;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return choiceTable;
        }


        public string GetValues()
        {
            string json = "";

            try
            {
                MqCensusSessionCore census = MqCenCore.WebSessionProxy.Get(Request);
                if (census != null)
                {
                    int projID = 0;

                    if (ResolveProjectFromURL(Request, ref projID))
                    {
                        // Unlike GetSQL, opening the project and choosing the table are left to
                        // ChoiceListUtils, which receives the parsed FID value.
                        ChoiceListUtils choiceListUtils = new ChoiceListUtils(census, projID, MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID)));

                        json = choiceListUtils.GetJsonForChoiceTable(Request.QueryString);
                    }

                    MqCenCore.WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetValues - Failed to open session");
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                MqCenCore.WebSessionProxy.Close(Request);
            }

            return json;
        }

        public string GetValues_Simple()
        {
            string json = "";

            try
            {
                MqCensusSessionCore census = MqCenCore.WebSessionProxy.Get(Request);
                // When there is no session, this action returns "" without logging a warning.
                if (census != null)
                {
                    int projID = 0;

                    if (ResolveProjectFromURL(Request, ref projID))
                    {
                        VNProject proj = census.OpenProject(projID, false);
                        CyneZo.ChoiceTable choiceTable = LoadChoiceTable(proj, Request);
                        if (choiceTable != null)
                        {
                            int recID = 0;
                            var sqlStatement = ChoiceListUtils.GetSQLForChoiceTable(census, proj, choiceTable, Request.QueryString, _defaultContextQueries, ref recID);

                            if (sqlStatement != null)
                            {
                                string sqlQuery = sqlStatement.GetSQL();
                                // The query runs on the choice table's own data store, and the
                                // whole DataSet is serialized by Json.NET.
                                DataSet ds = choiceTable.ChoicesDataStore.ExecuteQuery(sqlQuery);
                                json = JsonConvert.SerializeObject(ds);
                            }
                        }
                        proj.Close();
                    }

                    MqCenCore.WebSessionProxy.OnEndRequest(Request);
                }

            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                MqCenCore.WebSessionProxy.Close(Request);
            }

            return json;
        }

        /// <summary>
        /// Returns true whenever reading the value does not throw; the parsed ID is written through
        /// the ref parameter.
        /// </summary>
        static bool ResolveProjectFromURL(HttpRequestBase request, ref int projectID)
        {
            bool bRetVal = false;
            try
            {
                projectID = MqCenUtils.IfNullL(request.QueryString.Get("Proj"));
                bRetVal = true;
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }


            return bRetVal;
        }

        static CyneZo.ChoiceTable LoadChoiceTableFromQS(VNProject proj, HttpRequestBase request)
        {
            CyneZo.ChoiceTable choiceTable = null;
            try
            {
                string strChoiceTable = MqCenUtils.IfNull(request.QueryString.Get("TBL"));
                // The DS value is cast straight to the DataStoreType enum, and it is read even
                // when no TBL is given.
                CyneZo.VNDataStore.DataStoreType dsType = (CyneZo.VNDataStore.DataStoreType)MqCenUtils.IfNullL(request.QueryString.Get("DS"));
                // Without a table name nothing is built, and the caller receives null.
                if (strChoiceTable != "")
                {
                    choiceTable = new CyneZo.ChoiceTable(strChoiceTable, dsType, proj.VNDataStores);
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return choiceTable;
        }

        [System.Web.Mvc.HttpGet]
        public string GetChoiceID(ChoiceInfoRequest choiceReq)
        {
            string id = "";

            try
            {
                CyneZo.ChoiceTable ct = GetFieldChoiceTable(choiceReq, Request);
                if (ct != null)
                {
                    id = ct.GetID(choiceReq.ChoiceName).ToString();
                }
                else
                {
                    MqEventLog.LogWarning("Invalid choice table, Request: " + VNString.JSON_Serialize(choiceReq));
                }

                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                MqCenCore.WebSessionProxy.Close(Request);
            }

            return id;
        }

        /// <summary>
        /// Gets the project with census.Projects.Get rather than OpenProject, and does not close it
        /// here. Returns null when there is no session, no project, or no choice table for the
        /// field.
        /// </summary>
        static CyneZo.ChoiceTable GetFieldChoiceTable(ChoiceInfoRequest choiceReq, HttpRequestBase request)
        {
            CyneZo.ChoiceTable ct = null;
            try
            {
                MqCensusSessionCore census = MqCenCore.WebSessionProxy.Get(request);
                if (census != null)
                {
                    VNProject proj = census.Projects.Get(choiceReq.ProjID);
                    if (proj != null)
                    {
                        ct = LoadChoiceTable(proj, choiceReq.FieldID);
                    }
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ct;
        }

        [System.Web.Mvc.HttpGet]
        public string GetChoiceName(ChoiceInfoRequest choiceReq)
        {
            string name = "";

            try
            {
                CyneZo.ChoiceTable ct = GetFieldChoiceTable(choiceReq, Request);
                if (ct != null)
                {
                    name = ct.GetName(choiceReq.ChoiceID);
                }
                else
                {
                    MqEventLog.LogWarning("Invalid choice table, Request: " + VNString.JSON_Serialize(choiceReq));
                }

                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                MqCenCore.WebSessionProxy.Close(Request);
            }

            return name;
        }
    }
}
