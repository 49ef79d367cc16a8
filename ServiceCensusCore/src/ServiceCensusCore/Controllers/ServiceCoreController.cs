/*
 * Serves the HTTP endpoints of a record store for finding, adding, updating, deleting and reading
 * records, and for batch asset work such as bulk creation, check in and out, containers and device
 * location updates. Most actions follow one sequence: get the per-request session with
 * WebSessionProxy.Get(Request), open a project by name or template, do the work, then call
 * WebSessionProxy.OnEndRequest. Exceptions are caught, logged through MqEventLog and usually
 * turned into an OperationResult with ErrorCodes. Many actions branch on the project's TemplateID,
 * treating all_Resources (assets) and Users differently, and private helpers serve the
 * asset-creation, lookup and detail-XML paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using MqCenCore;
using Entities;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqUtilsNET;
using RecordImporter;
using CyneZo;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using ServiceCensusCore.RequestResponseEntities.ResponseEntities;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Actions return their results in different shapes: a JsonResult, a JSON string built by
    /// VNString.JSON_Serialize, a bare int, raw content or a redirect. Callers must expect the
    /// shape of the action they call. The only state shared beyond one request is the static
    /// GlobalState.WebFieldSQLs cache used by GetDataSQL.
    /// </summary>
    public class ServiceCoreController : Controller
    {
        /// <summary>
        /// Upper bound on rows returned by GetList; it is assigned to DataListInfo.TopN, so a query
        /// matching 800 records yields at most 500.
        /// </summary>
        private const int MAX_RECORDS_LIST = 500;
        /// <summary>
        /// Only UpdateFields uses this profiler, and it is created fresh with each controller
        /// instance.
        /// </summary>
        private MqUtilsNET.Profiler profiler;

        public ServiceCoreController()
        {
            profiler = new MqUtilsNET.Profiler();
        }
        #region Embedded Geo Code Web Service
        /// <summary>
        /// Finds asset record IDs by location through VNIssueFinder and stamps each found record's
        /// LastAudit with the current time. Any project template other than all_Resources falls
        /// through with a default, empty result.
        /// </summary>
        [Route("Resources/FindRecordsByLocation")]
        [HttpPost]
        public ActionResult FindRecordsByLocation(FindIdRequest request)
        {
            OperationResult<FindIdResponse> result = new OperationResult<FindIdResponse>();
            Dictionary<string, string> resultsData = new Dictionary<string, string>();

            try
            {
                // Validate is run here to gate the work, and run again in the else branch to
                // collect its messages for the error code.
                if (request.Validate().IsOk)
                {
                    MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                    VNProject proj = sess.OpenProject(request.ProjectName);
                    // One collection holding only LastAudit is built and reused for every record
                    // found, so all of them get the same timestamp.
                    FieldValueCollection fieldValues = new FieldValueCollection(proj);
                    if (proj.TemplateID == VNProject.ProjTemplate.all_Resources)
                    {
                        fieldValues.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                        VNIssueFinder vnIssueFinder = new VNIssueFinder(sess, proj);
                        // The finder's OperationResult replaces the local one, so the Result flag
                        // and error codes returned to the caller are the finder's own.
                        result = vnIssueFinder.FindRecordByLocation(request);
                        foreach (var id in result.Data.IdCollection)
                        {
                            // Each ID from the finder's collection is converted with IfNullL
                            // before the record is fetched. The record is then updated with only
                            // the LastAudit value.
                            DtsRecord record = proj.Records.GetRecord(MqCenUtils.IfNullL(id), false);
                            record.Update(fieldValues);
                        }
                    }
                    // OnEndRequest runs only on the valid-request path. Invalid requests never
                    // open a session, so they skip it.
                    WebSessionProxy.OnEndRequest(this.Request);

                }
                else
                {
                    result.Result = false;
                    result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, request.Validate().Messages);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including one part-way through updating the found records, replaces
                // the result with a failure flag and the exception message. Records already
                // updated stay updated.
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }

            // AllowGet lets the JSON be written even if the action is reached by GET. The route
            // itself is marked HttpPost.
            return new JsonResult()
            {
                Data = result,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
        #endregion
        #region Add and Update and Get Records
        /// <summary>
        /// Returns the single record ID that the project's record collection resolves from the
        /// request's view, search fields, match key and extra WHERE text, wrapped in an
        /// OperationResult.
        /// </summary>
        [HttpPost]
        public ActionResult GetID(string project, FindDtsRecordRequest request)
        {
            var res = new OperationResult<int>();
            try
            {
                var sess = WebSessionProxy.Get(this.Request);
                var proj = sess.OpenProject(project);

                // Whatever GetID returns is reported with Result true. A not-found value is passed
                // to the caller unchanged rather than turned into an error.
                int recordID = proj.Records.GetID(request.ViewID, request.SearchInFields, request.MatchKey, request.AdditionalWhere);
                res.Result = true;
                res.Data = recordID;

                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                res.Result = false;
                res.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }
            return Json(res);
        }

        /// <summary>
        /// Applies the request's field values to one or many records and returns the outcome as a
        /// JSON string. Only the single-record path checks per-record results. The profiler
        /// brackets the whole call, including the failure path.
        /// </summary>
        [HttpPost]
        public string UpdateFields(DTSRecordsRequest request)
        {
            profiler.Start("ServiceCoreController.UpdateFields");
            OperationResult<string> result = new OperationResult<string>();

            try
            {
                // Result is set optimistically and switched to false only by the specific failure
                // branches or the catch block.
                result.Result = true;
                // The request is logged at Debug level here. The block below logs it a second
                // time, but only when the current log level equals Debug exactly.
                MqEventLog.LogInformation("Updating records with request:" + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.Debug);

                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(request.ProjectID);
                // The project supplies the base collection, and the request's values are layered
                // on top of it at the next step.
                FieldValueCollection fieldValues = proj.FieldValuesToSave();

                if (MqEventLog.CurrentLogLevel == (int)MqEventLog.EventLogLevel.Debug)
                {
                    MqEventLog.LogInformation("Request:" + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.Debug);
                }

                fieldValues.Add(request.FieldValues);
                // Exactly one ID takes the checked path. Zero or several IDs take the bulk path,
                // so an empty ID list still reaches the bulk Update with an empty array.
                if (request.RecordIDs.Count == 1)
                {
                    DtsRecord record = proj.Records.GetRecord(request.RecordIDs[0], false);
                    if (record != null)
                    {
                        UpdatableDtsRecord.UpdateResults updateResults;
                        UpdatableDtsRecord.UpdateParams updateParams = new UpdatableDtsRecord.UpdateParams();
                        // Asks the record to check which fields changed before saving. Any message
                        // the update produces comes back in updateResults.
                        updateParams.CheckFieldsChangedBeforeSaving = true;
                        record.Update(fieldValues, updateParams, out updateResults);
                        // A non-empty update message counts as failure. The same text is copied
                        // into ErrorMessage, Key and KeyName.
                        if (updateResults != null && !string.IsNullOrEmpty(updateResults.Message))
                        {
                            result.Result = false;
                            result.ErrorCodes = new ErrorCode[]{
                            new ErrorCode()
                            {
                                ErrorId = ErrorId.RecordUpdateHandlerException,
                                ErrorMessage = updateResults.Message,
                                Key = updateResults.Message,
                                KeyName = updateResults.Message
                            }};
                        }
                    }
                    else
                    {
                        // A single ID that resolves to no record is reported as UnknowParam, with
                        // the literal "Undefined" in every text field.
                        result.Result = false;
                        result.ErrorCodes = new ErrorCode[]{
                        new ErrorCode()
                        {
                            ErrorId =  ErrorId.UnknowParam,
                            ErrorMessage =  "Undefined",
                            Key = "Undefined",
                            KeyName = "Undefined"
                        }};
                    }
                }
                else
                {
                    // The bulk path reports no per-record outcome. The result stays true unless
                    // the call throws.
                    proj.Records.Update(request.RecordIDs.ToArray(), fieldValues);
                }
                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RecordUpdateHandlerException, ex.Message);
            }
            // Stop and Finish sit after the catch block, so they run whether the update succeeded
            // or threw.
            profiler.Stop();
            profiler.Finish();

            return VNString.JSON_Serialize(result);
        }

        /// <summary>
        /// Creates a record and returns its new ID, or 0 on every failure path. Failures are only
        /// written to the log, never reported to the caller. Asset projects allocate an asset
        /// through AssetAllocator instead of calling Create directly.
        /// </summary>
        [HttpPost]
        public int Add(string project, DtsRecordAdd request)
        {
            int newID = 0;

            try
            {
                // Logs the full serialized request at Information level, not Debug, so every add
                // is recorded at normal logging levels.
                MqEventLog.LogInformation("In Add, proj =" + project + ". Request: " + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.Information);
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                // Without a session nothing is opened, so OnEndRequest is called only inside this
                // branch.
                if (sess != null)
                {
                    VNProject proj = sess.OpenProject(project);
                    if (proj != null)
                    {
                        // Project base values come first and the request's values are added over
                        // them. The same merged collection is later written to the allocated
                        // asset.
                        FieldValueCollection fieldValues = proj.FieldValuesToSave();
                        fieldValues.Add(request.FieldValues);
                        if (proj.TemplateID == VNProject.ProjTemplate.all_Resources)
                        {
                            // Both the asset type and the allocated person must be present in the
                            // merged values. Either one missing logs a warning and returns 0.
                            FieldValue fieldValueAssetType = fieldValues.Get(Asset.DtsFields.AssetType);
                            FieldValue fieldValueAssignedTo = fieldValues.Get(Asset.DtsFields.Allocated_To_Person);
                            if (fieldValueAssetType != null)
                            {
                                if (fieldValueAssignedTo != null)
                                {
                                    AssetAllocator assetAllocator = new AssetAllocator(proj);
                                    string failureMsg;
                                    // The asset type is read as a number from the collection and
                                    // the person as the number held in its FieldValue. The
                                    // allocation rule returns the ID of the asset it assigned, or
                                    // a value of 0 or less.
                                    newID = assetAllocator.AssignBasedOnAllocationRule(fieldValues.GetValueL(Asset.DtsFields.AssetType), fieldValueAssignedTo.ValueL, true, out failureMsg);
                                    // Only a positive allocated ID gets the merged field values
                                    // written onto it. Otherwise newID stays as the allocator
                                    // returned it.
                                    if (newID > 0)
                                    {
                                        DtsRecord record = proj.Records.GetRecord(newID);
                                        record.Update(fieldValues);
                                    }
                                }
                                else
                                {
                                    MqEventLog.LogWarning("Add asset failed because there was no allocated to person " + fieldValues.ToStringIDs());
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("Add asset failed because there was no asset type " + fieldValues.ToStringIDs());
                            }
                        }
                        else
                        {
                            // Projects other than asset projects create a plain record from the
                            // merged values.
                            newID = proj.Records.Create(fieldValues);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("The project is invalid/null");
                    }

                    WebSessionProxy.OnEndRequest(this.Request);
                }
                else
                {
                    MqEventLog.LogWarning("ServiceCore.Add failed to get session");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed and newID is returned as it stood. An exception thrown
                // while updating an already allocated asset therefore still returns that asset's
                // ID.
                MqEventLog.LogError(ex);
            }
            return newID;
        }
        #endregion

        #region Batch Operations
        /// <summary>
        /// Bulk-creates assets from text rows through AddAssets and returns the combined result as
        /// a JSON string. Only all_Resources projects do any work; others return the default
        /// result.
        /// </summary>
        [HttpPost]
        public string AddMultiple(string project, AddAssetItems items)
        {
            OperationResult<AddAssetsResponse> result = new OperationResult<AddAssetsResponse>();

            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                if (sess != null)
                {
                    VNProject proj = sess.OpenProject(project);
                    if (proj.TemplateID == VNProject.ProjTemplate.all_Resources)
                    {
                        result = AddAssets(proj, items);
                    }
                }
                // This call sits outside the session check, so it runs even when no session was
                // obtained.
                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // The failure flag is set here without any error code. Per-row failures reported
                // by AddAssets appear in Data.Errors instead.
                result.Result = false;
            }
            return VNString.JSON_Serialize(result);
        }

        /// <summary>
        /// Creates one asset per line of UniqueFieldVals. MultiDtsRecord merges the shared
        /// CommonFieldVals with that line's values for the fields named in UniqueFields. A failing
        /// line does not stop the rest: it is recorded with its text and message, and Result
        /// becomes false.
        /// </summary>
        OperationResult<AddAssetsResponse> AddAssets(VNProject assetsProject, AddAssetItems assetItems)
        {
            OperationResult<AddAssetsResponse> result = new OperationResult<AddAssetsResponse>();
            result.Data = new AddAssetsResponse();
            result.Result = true;

            try
            {
                AddAssetConfig config = new AddAssetConfig(assetsProject.Session);
                config.Load();

                MultiDtsRecord multiDtsRecord = new MultiDtsRecord(assetsProject, assetItems.CommonFieldVals,
                    assetItems.UniqueFields);

                // Blank lines are dropped and both line-ending styles are accepted. For example
                // "S1\r\nS2\n\nS3" yields the three sets S1, S2 and S3.
                string[] uniqueFieldValueSets = assetItems.UniqueFieldVals.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string uniqueFieldValueSet in uniqueFieldValueSets)
                {
                    // Each line is turned into a full field collection for one asset, using the
                    // common values and unique field list given to the constructor.
                    FieldValueCollection fieldVals = multiDtsRecord.GetFieldValues(uniqueFieldValueSet);

                    MqEventLog.LogInformation("Call create asset with " + fieldVals.ToStringIDs(false), MqEventLog.EventLogLevel.Debug, "AddAssets");
                    string failureMsg;
                    // Success is judged only by an empty failure message. The returned ID is not
                    // inspected, so a creation that returns 0 without a message counts as success.
                    CreateAsset(fieldVals, assetsProject, out failureMsg);

                    if (failureMsg != "")
                    {
                        result.Result = false;
                        AddAssetsResponse.AddAssetResult addAssetResult = new AddAssetsResponse.AddAssetResult();
                        addAssetResult.ErrorMsg = failureMsg;
                        addAssetResult.FailedVals = uniqueFieldValueSet;
                        // The error list is created only on the first failure, so it stays null
                        // when every line succeeds.
                        if (result.Data.Errors == null)
                        {
                            result.Data.Errors = new List<AddAssetsResponse.AddAssetResult>();
                        }
                        result.Data.Errors.Add(addAssetResult);

                    }
                }

            }
            catch (Exception ex)
            {
                // An exception here, for example from loading the config or building
                // MultiDtsRecord, ends the whole batch. Lines already created remain, and no
                // per-line error is added.
                MqEventLog.LogError(ex);
                result.Result = false;
            }
            return result;
        }

        /// <summary>
        /// Resolves the asset type from the AssetTypeFull value and creates the asset through
        /// AssetCreator, reporting problems through errorMsg. errorMsg is empty on success and
        /// holds text on any failure.
        /// </summary>
        int CreateAsset(FieldValueCollection fieldValues, VNProject assetsProject, out string errorMsg)
        {
            int newID = 0;
            errorMsg = "";
            try
            {
                string assetType = fieldValues.GetValueS(Asset.DtsFields.AssetTypeFull);
                MqEventLog.LogInformation("assetType=" + assetType, MqEventLog.EventLogLevel.Debug, "CreateAsset");
                // The value is first treated as the display text of a choice. For example "Laptop"
                // becomes that choice's ID.
                int iAssetType = assetsProject.Fields.ConvertToChoiceID(Asset.DtsFields.AssetTypeFull, assetType);
                MqEventLog.LogInformation("iAssetType=" + iAssetType, MqEventLog.EventLogLevel.Debug, "CreateAsset");

                // A value that is not a choice name but is numeric is used as the type ID
                // directly. For example "12" becomes 12.
                if (iAssetType == ChoiceTable.NOT_FOUND && MqCenUtils.IsNumeric(assetType))
                {
                    iAssetType = MqCenUtils.IfNullL(assetType);
                }

                // A type ID of 0 or less, including an unmatched non-numeric name, yields "No
                // Asset Type found." and creates nothing.
                if (iAssetType > 0)
                {
                    AssetCreator assetCreator = new AssetCreator(assetsProject);
                    UpdatableDtsRecord.UpdateResults updateResults;
                    // The update results from creation are not examined here. Only an exception
                    // marks the row as failed.
                    newID = assetCreator.Create(iAssetType, fieldValues, out updateResults);
                }
                else
                {
                    errorMsg = "No Asset Type found.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // The exception text becomes the row's error message, which AddAssets then reports
                // with the failing line.
                errorMsg = ex.Message;
            }
            return newID;
        }
        #endregion

        #region Delete
        /// <summary>
        /// Deletes the listed records from the named project. Per-record problems are collected by
        /// Delete into deleteErrors and returned as error codes when Delete reports failure.
        /// </summary>
        [HttpPost]
        public string DeleteBatch(DtsRecordBatchRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();

            try
            {
                result.Result = true;
                MqEventLog.LogInformation("ServiceCoreController.DeleteBatch, Deleting records from Project:" + request.Project +
                    "\n Deleted by user:" + request.UserID + "\nRecords to delete:" + request.RecordIDs, MqEventLog.EventLogLevel.Debug, "DeleteBatch");

                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(request.Project);
                List<string> deleteErrors = new List<string>();
                // Delete returns false on failure and fills the list passed by reference. That
                // list is handed as a whole to GetErrorCode.
                if (!proj.Records.Delete(request.RecordIDs, ref deleteErrors))
                {
                    result.Result = false;
                    result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, deleteErrors);
                }
                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }

            return VNString.JSON_Serialize(result);
        }
        #endregion

        #region Data From Web Only
        /// <summary>
        /// Stamps LastAudit and User_Confirmation with the current time on every listed record of
        /// an asset project. Unlike most actions, the OperationResult object is returned as is
        /// instead of being serialized to a JSON string.
        /// </summary>
        [HttpPost]
        public OperationResult<string> UserConfirmation(DtsRecordBatchRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();

            try
            {
                MqEventLog.LogInformation("ServiceCoreController.UserConfirmation, Confirming records of Project:"
                    + request.Project + " by user:" + request.UserID + "\nRecords to confirm:" + request.RecordIDs,
                    MqEventLog.EventLogLevel.Debug, "UserConfirmation");

                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(request.Project);
                // Projects other than asset projects are left untouched, and Result keeps its
                // default value.
                if (proj.TemplateID == VNProject.ProjTemplate.all_Resources)
                {
                    FieldValueCollection fieldValueCollection = new FieldValueCollection(proj);
                    // The two fields read DateTime.Now separately, so their timestamps can differ
                    // slightly.
                    fieldValueCollection.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                    fieldValueCollection.Add(Asset.DtsFields.User_Confirmation, DateTime.Now);
                    // One bulk update applies the same two values to every ID in the request.
                    proj.Records.Update(request.RecordIDs, fieldValueCollection);
                    result.Result = true;
                }
                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Lets an unauthenticated link confirm an asset. The token in RequestComplete is matched
        /// against UIDAcceptAsset, and the matching asset gets User_Confirmation set and its token
        /// cleared, so a link works only once. The browser is always redirected: to "/Good" on
        /// success, otherwise to the error page.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public ActionResult AcceptAsset(string RequestComplete)
        {
            // The response starts in its failure state and is overwritten only when exactly one
            // row is updated.
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "/connect/Error.html",
                Message = "Sorry Something went wrong."
            };
            try
            {

                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                if (sess != null)
                {
                    // The asset project is found by its template through Projects.Get, not opened
                    // by name.
                    VNProject proj = sess.Projects.Get(VNProject.ProjTemplate.all_Resources);

                    SQLStatementBuilder statementBuilder = new SQLStatementBuilder();
                    statementBuilder.Select(Asset.DtsFields.ID.Name, Asset.Defs.AssetsTableName);
                    statementBuilder.AddEqualCondition(Asset.DtsFields.UIDAcceptAsset, RequestComplete);
                    // A direct query on the DTSDB data store returns the ID of any asset holding
                    // this token.
                    DataSet ds = proj.VNDataStores.Get(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(statementBuilder);
                    int rowFound = 0;
                    // An empty or missing result set leaves rowFound at 0, so an unknown or
                    // already used token goes to the error page.
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        //Valid point, establish who this is for     
                        DataRow row = ds.Tables[0].Rows[0];
                        // Only the first matching row is used, and an ID of 0 or less skips the
                        // update.
                        int ID = VNDataRow.GetL(row, Asset.DtsFields.ID.Name);
                        if (ID>0)
                        {
                            statementBuilder = new SQLStatementBuilder();
                            statementBuilder.Start_Update(Asset.Defs.AssetsTableName);
                            statementBuilder.AddUpdateSet(Asset.DtsFields.User_Confirmation.Name, DateTime.Now);
                            // Clearing the token as part of the same UPDATE stops a second visit
                            // from finding the asset again.
                            statementBuilder.AddUpdateSetToNull(Asset.DtsFields.UIDAcceptAsset.Name);
                            statementBuilder.AddEqualCondition(Asset.DtsFields.ID, ID);
                           // ExecuteNonQuery's return value, the number of rows affected, decides
                           // success.
                           rowFound = proj.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteNonQuery(statementBuilder);
                        }
                    }

                   // Success requires exactly one affected row. A count of 0 or more than 1 keeps
                   // the failure redirect.
                   if (rowFound == 1)
                    {
                        response.Result = true;
                        response.Message = "All Good";
                        response.Redirect = "/Good";
                    }                  
                }
                else
                {
                    // The message is set, but the redirect still points to the error page and the
                    // message is never shown to the caller.
                    response.Message = "Failed to open session";
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged at Debug level only, and the browser is sent to the
                // default error page.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
            }
            // Only Redirect leaves this method. Result and Message are used for nothing beyond
            // choosing it.
            return Redirect(response.Redirect);
            
        }
        #endregion

        #region Data
        /// <summary>
        /// Returns up to MAX_RECORDS_LIST rows of a saved query as JSON text, shaped by the
        /// request's layout, sort and optional field template. A missing project or query gives an
        /// empty body.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult GetList(string project, GetListRequest request)
        {
            string list = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\nRequest:" + request.ToString(), MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(project);
                // The query ID must exist in the project. Otherwise list stays empty and an empty
                // body is returned.
                if (proj != null && proj.Queries.Exists(request.QueryID))
                {
                    DataListInfo dataListInfo = new DataListInfo(proj, request.QueryID, request.LayoutID, request.SortID);
                    // A FieldTemplate of 0 keeps the DataListInfo default. Any other value is cast
                    // to the query engine's alias template enum.
                    if (request.FieldTemplate != 0)
                    {
                        dataListInfo.FieldColumnsTemplate = (MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate;
                    }
                    dataListInfo.TopN = MAX_RECORDS_LIST;
                    list = proj.Records.GetJSON(dataListInfo);
                }
                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // On failure the exception text itself becomes the response body, so callers
                // cannot tell it from data by status alone.
                list = ex.Message;
            }
            return Content(list);

        }

        /// <summary>
        /// Searches with no SearchInFields, so FindFirst's template-specific default fields apply.
        /// </summary>
        [HttpGet]
        public ActionResult FindFirstUserInput(string project, string matchKey)
        {
            FindDtsRecordRequest request = new FindDtsRecordRequest();
            request.MatchKey = matchKey;
            return FindFirst(project, request);
        }

        /// <summary>
        /// Looks up a record by id, searching only field ID 1.
        /// </summary>
        [HttpGet]
        public ActionResult Get(string project, string id)
        {
            FindDtsRecordRequest request = new FindDtsRecordRequest();
            request.MatchKey = id;
            request.SearchInFields = new int[] { 1 };
            return FindFirst(project, request);
        }

        /// <summary>
        /// Uses the caller's SearchInFields when given, and falls back to field ID 1 when they are
        /// null or empty.
        /// </summary>
        [HttpPost]
        public ActionResult Get(string project, string id, FindDtsRecordRequest request)
        {
            request.MatchKey = id;
            if (request.SearchInFields == null || request.SearchInFields.Count() == 0)
            {
                request.SearchInFields = new int[] { 1 };
            }
            return FindFirst(project, request);
        }

        /// <summary>
        /// Returns the requested fields of one record as a JSON string inside an OperationResult.
        /// The id from the route replaces any RecordID in the request body.
        /// </summary>
        [HttpPost]
        public ActionResult GetFieldValues(string project, string id, DTSRecordRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();
            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(project);
                // IfNullL converts the route text to the numeric ID used for the lookup.
                request.RecordID = MqCenUtils.IfNullL(id);
                DtsRecord record = proj.Records.GetRecord(request.RecordID, true);
                string fieldValuesJSON = record.GetJSON(request.FieldsToGet.ToArray());
                // An empty JSON string leaves Result at its default, with no error code.
                if (!string.IsNullOrEmpty(fieldValuesJSON))
                {
                    result.Result = true;
                    result.Data = fieldValuesJSON;
                }
                WebSessionProxy.OnEndRequest(this.Request);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }
            return Json(result);
        }

        /// <summary>
        /// Forces the search to field ID 1, ignoring any SearchInFields the caller sent. A null
        /// request returns a null action result.
        /// </summary>
        [HttpPost]
        public ActionResult GetFromRequest(string project, FindDtsRecordRequest request)
        {
            if (request != null)
            {
                request.SearchInFields = new int[] { 1 };
                return FindFirst(project, request);
            }
            return null;
        }

        /// <summary>
        /// Error codes returned in errorCodes parameter:
        /// "MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS"
        /// </summary>
        [HttpPost]
        public ActionResult FindFirst(string project, FindDtsRecordRequest request)
        {
            // Looks up the first matching record and returns chosen field values as JSON. The
            // lookup goes to a template-specific helper: user and asset projects each have their
            // own default fields. Any other template returns no data and no error.
            var res = new OperationResult<string>();

            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                // The project is fetched with Projects.Get by name rather than OpenProject.
                VNProject proj = sess.Projects.Get(project);
                FieldValueCollection fieldValues = null;
                List<ErrorCode> errorCodes = null;
                switch (proj.TemplateID)
                {
                    case VNProject.ProjTemplate.Users:
                        fieldValues = GetDtsRecordInfo_Users(proj, request, out errorCodes);
                        break;
                    case VNProject.ProjTemplate.all_Resources:
                        fieldValues = GetDtsRecordInfo_Resources(proj, request, out errorCodes);
                        break;
                }
                // Error codes from the helpers are passed through. The permissions code from the
                // summary above comes from this path.
                if (errorCodes != null)
                {
                    res.ErrorCodes = errorCodes;
                }
                // Data is returned only when values were found and no error code was raised. A
                // permission failure therefore returns its code with no data.
                if (fieldValues != null && errorCodes == null)
                {
                    MqEventLog.LogInformation("Record: " + fieldValues.ToStringIDs(), MqEventLog.EventLogLevel.Debug);
                    // Field names become the JSON property names, for example a FullName property
                    // rather than a numeric field key.
                    res.Data = fieldValues.ToJSON(DtsFieldDef.JSONPropertyMapping.FieldNameAsPropertyName);
                    res.Result = true;
                }
                else
                {
                    MqEventLog.LogInformation("No valid match found for: " + request.MatchKey + ", or no permissions for the record.", MqEventLog.EventLogLevel.Debug);
                }
                WebSessionProxy.OnEndRequest(this.Request);

            }
            catch (Exception ex)
            {
                // An exception is logged but leaves res without error codes, so the caller sees
                // only an unsuccessful default result.
                MqEventLog.LogError(ex);
            }
            // AllowGet is needed because the GET actions above delegate here.
            return Json(res, JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Returns the field IDs of the layout named in the request when that layout exists,
        /// otherwise the supplied defaults. For example an unknown LayoutID returns defaultFieldIDs
        /// unchanged.
        /// </summary>
        int[] GetLayoutFields(VNProject proj, FindDtsRecordRequest request, params int[] defaultFieldIDs)
        {
            ListLayout vnLayout = proj.ListLayouts.Get(request.LayoutID);
            if (vnLayout != null)
            {
                defaultFieldIDs = vnLayout.GetFieldIDs();
            }
            return defaultFieldIDs;
        }

        /// <summary>
        /// Finds a user record by MatchKey across a list of candidate fields and returns its layout
        /// or default fields. A match the caller may not access yields the permissions error code
        /// and no values.
        /// </summary>
        FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, FindDtsRecordRequest request, out List<ErrorCode> errorCodes)
        {
            FieldValueCollection ret = null;
            errorCodes = null;
            // The domain controller setting picks the default scan list. A value containing "edu"
            // puts Lunch_ID ahead of the usual keys.
            string settingValue = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.Census_DomainControllerName);
            //First try the fields specified  followed by edu fields if apt
            int[] fieldsToScan;
            // Fields supplied by the caller always take precedence over either default list.
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                fieldsToScan = request.SearchInFields;
            }
            else if (settingValue.Contains("edu"))
            {
                // Same keys as the plain list below, with Lunch_ID placed first.
                fieldsToScan = new int[]{
                    UserAccount.DtsFields.Lunch_ID.ID,
                    UserAccount.DtsFields.EmployeeID.ID,
                    UserAccount.DtsFields.Email_1.ID,
                    UserAccount.DtsFields.Full_Name.ID,
                    UserAccount.DtsFields.UserName.ID,
                    UserAccount.DtsFields.ID.ID
                };
            }
            else
            {
                fieldsToScan = new int[]{
                    UserAccount.DtsFields.EmployeeID.ID,
                    UserAccount.DtsFields.Email_1.ID,
                    UserAccount.DtsFields.Full_Name.ID,
                    UserAccount.DtsFields.UserName.ID,
                    UserAccount.DtsFields.ID.ID
                };
            }
            // The match key is tried against the listed fields, and null means no record matched.
            DtsRecord matchRecord = proj.Records.GetRecordWithAnyKey(request.MatchKey, fieldsToScan);
            if (matchRecord != null)
            {
                if (matchRecord.IsAccessibleToMe)
                {
                    // The record's choice-format flag is saved and temporarily set to the caller's
                    // preference. It is restored after the read, so the record object keeps its
                    // earlier setting.
                    bool getChoiceFieldValueAsID = matchRecord.GetChoiceFieldValueAsID;
                    matchRecord.GetChoiceFieldValueAsID = request.GetChoiceFieldValueAsID;

                    int[] defaultFieldIDs = new int[]{
        UserAccount.DtsFields.ID.ID,
        UserAccount.DtsFields.Full_Name.ID,
        UserAccount.DtsFields.UserName.ID,
        UserAccount.DtsFields.Email_1.ID,
        UserAccount.DtsFields.EmployeeID.ID,
        UserAccount.DtsFields.First_Name.ID,
        UserAccount.DtsFields.Last_Name.ID,
        UserAccount.DtsFields.Grade_Level.ID,
        UserAccount.DtsFields.Homeroom_Teacher.ID,
        UserAccount.DtsFields.Location.ID,
        UserAccount.DtsFields.Category.ID,      
        UserAccount.DtsFields.DisplayPic.ID,      
        UserAccount.DtsFields.NumberOfRepairs.ID      
    };
                    // A request LayoutID that resolves to a layout replaces this default field
                    // list entirely.
                    int[] fieldIDsForLayout = GetLayoutFields(proj, request, defaultFieldIDs);

                    ret = matchRecord.GetFieldValues(fieldIDsForLayout);
                    matchRecord.GetChoiceFieldValueAsID = getChoiceFieldValueAsID;
                }
                else
                {
                    errorCodes = ErrorCodeCollection.NewList("MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS");
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds an asset by MatchKey and returns a fixed set of its fields. Choice fields are
        /// returned as values rather than IDs, and a permission failure yields the permissions
        /// error code. Unlike the user lookup, request layouts are not applied.
        /// </summary>
        FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, FindDtsRecordRequest request, out List<ErrorCode> errorCodes)
        {
            FieldValueCollection ret = null;
            errorCodes = null;
            //First try to get by ID, then if no match, try by SerialNumber then by AssetTag
            int[] fieldsToScan;
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                fieldsToScan = request.SearchInFields;
            }
            else
            {
                // The default search covers ID, SerialNumber and AssetTag, in that order.
                fieldsToScan = new int[]{
                    Asset.DtsFields.ID.ID, Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID
                };
            }
            DtsRecord matchRecord = proj.Records.GetRecordWithAnyKey(request.MatchKey, fieldsToScan);
            if (matchRecord != null)
            {
                if (matchRecord.IsAccessibleToMe)
                {
                    bool getChoiceFieldValueAsID = matchRecord.GetChoiceFieldValueAsID;
                    // Forced to false for this read whatever the request asked, then restored to
                    // the record's prior setting.
                    matchRecord.GetChoiceFieldValueAsID = false;
                    ret = matchRecord.GetFieldValues(Asset.DtsFields.ID.ID,
                                                Asset.DtsFields.Name.ID,
                                                Asset.DtsFields.SerialNumber.ID,
                                                Asset.DtsFields.AssetType.ID,
                                                Asset.DtsFields.AssetTag.ID,
                                                Asset.DtsFields.Location.ID,
                                                Asset.DtsFields.Model.ID,
                                                Asset.DtsFields.Manufacturer.ID);
                    matchRecord.GetChoiceFieldValueAsID = getChoiceFieldValueAsID;
                }
                else
                {
                    errorCodes = ErrorCodeCollection.NewList("MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS");
                }
            }

            return ret;
        }
        #endregion

        #region CIOMultiple
        /// <summary>
        /// Checks a batch of devices in or out. Each entry in Values must match exactly one asset
        /// by SerialNumber or AssetTag within the request's view. The status change must be valid,
        /// and fields are written only when DoApply is 1. Results are reported as tagged messages
        /// inside ErrorCodes, capped at 20, while Result stays true.
        /// </summary>
        [HttpPost]
        public string CIOMultiple(DTSAssetsRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();
            try
            {
                result.Result = true;

                #region Logging
                MqEventLog.LogInformation(string.Format(" {0} from Project: {1} ", request.CheckOption, request.Project) +
                    string.Format("\n Checked by user: {0} \n Assets to {1}: ", request.UserID, request.CheckOption) + string.Format("{0}", String.Join(",", request.Values)),
                    MqEventLog.EventLogLevel.Debug, "CIOMultiple");
                #endregion

                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(request.Project);
                List<String> msgProcess = new List<string>();
                List<ErrorCode> retErrList = new List<ErrorCode>();
                int[] fieldsToScan = new int[] {
                                 Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID
                            };
                // Both flags are integers in the request, and only the value 1 turns them on.
                bool isApply = request.DoApply == 1;
                bool AllowAssign = request.AllowAssign == 1;
                int viewID = request.ViewID;

                foreach (string deviceOption in request.Values)
                {
                    DtsRecord dtsRecordToCheck = null;
                    if (!string.IsNullOrEmpty(deviceOption))
                    {
                        // Zero or several matches leave dtsRecordToCheck null, so an ambiguous key
                        // is reported like a missing one, as ERR_EXISTS.
                        int[] matchedRecordIDs = proj.Records.GetIDs(viewID, fieldsToScan, deviceOption);
                        if (matchedRecordIDs != null && matchedRecordIDs.Length == 1)
                        {
                            dtsRecordToCheck = proj.Records.GetRecord(matchedRecordIDs[0]);
                        }

                        if (dtsRecordToCheck != null)
                        {
                            // The stored status value is cast straight to the lifecycle enum for
                            // the checks below.
                            Asset.StatusLifeCycle dtsRecordStatus = (Asset.StatusLifeCycle)dtsRecordToCheck.GetFieldValue(Asset.DtsFields.Status);
                            // Checking in an asset that is already InStock is skipped without any
                            // message to the caller.
                            if (request.CheckOption == (int)Asset.StatusLifeCycle.Checked_In && dtsRecordStatus == Asset.StatusLifeCycle.InStock)
                            {
                                MqEventLog.LogInformation("Attempting to check in " + dtsRecordToCheck.ID + " but it is already in stock, so skipping it.",
                                    MqEventLog.EventLogLevel.Debug, "CIOMultiple");
                            }
                            else if (Asset.IsValidNewStatus(request.CheckOption, dtsRecordStatus))
                            {
                                // With DoApply not 1 the call is a dry run: valid entries produce
                                // no message and only the errors are reported.
                                if (isApply)
                                {
                                    FieldValueCollection fieldVals = proj.FieldValuesToSave();
                                    if (AllowAssign)
                                    {
                                        // ActionOnAssignmentLimit is set to 1 only when the caller
                                        // allows assignment. Otherwise the field is not sent at
                                        // all.
                                        fieldVals.Add(Asset.DtsFields.ActionOnAssignmentLimit, 1);
                                    }
                                    // Send_For_Repair is 1 for the Repair option and 0 for any
                                    // other option.
                                    fieldVals.Add(Asset.DtsFields.Send_For_Repair, request.CheckOption == (int)Asset.StatusLifeCycle.Repair ? 1 : 0);
                                    // Check-in and Repair clear the allocated person to 0, and
                                    // every other option assigns AllocatedTo. For example, Repair
                                    // writes Send_For_Repair 1 and Allocated_To_Person 0. The
                                    // status field itself is not among the values written here.
                                    fieldVals.Add(Asset.DtsFields.Allocated_To_Person, (request.CheckOption == (int)Asset.StatusLifeCycle.Checked_In || request.CheckOption == (int)Asset.StatusLifeCycle.Repair) ? 0 : request.AllocatedTo);
                                    UpdatableDtsRecord.UpdateParams updateParams = new UpdatableDtsRecord.UpdateParams();
                                    UpdatableDtsRecord.UpdateResults updateResults;
                                    dtsRecordToCheck.Update(fieldVals, updateParams, out updateResults);

                                    // An empty update message yields CIO_CHECKED with the device
                                    // key. Otherwise the update message is reported with an ERR
                                    // prefix.
                                    if (string.IsNullOrEmpty(updateResults.Message))
                                    {
                                        msgProcess.Add(string.Format("CIO_CHECKED:{0}", deviceOption));
                                    }
                                    else
                                    {
                                        msgProcess.Add(string.Format("ERR:{0}", updateResults.Message));
                                    }
                                }
                            }
                            else
                            {
                                // ERR_ABLE marks an asset whose current status does not allow the
                                // requested change.
                                msgProcess.Add(string.Format("ERR_ABLE:{0}", deviceOption));
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("No asset found matching " + deviceOption, MqEventLog.EventLogLevel.Information, "CIOMultiple");
                            msgProcess.Add(string.Format("ERR_EXISTS:{0}", deviceOption));
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation("skipping empty record", MqEventLog.EventLogLevel.Debug, "CIOMultiple");
                    }
                }

                // Every message, successes included, is wrapped as an ErrorCode with the same
                // ErrorId, so callers must read the prefix to tell outcomes apart.
                foreach (string msg in msgProcess)
                {
                    retErrList.Add(new ErrorCode()
                    {
                        ErrorId = ErrorId.RequestHandlerSystemException,
                        ErrorMessage = msg
                    });
                }
                // Only the first 20 messages are returned. For example, 30 devices with one
                // message each report only the first 20.
                IEnumerable<ErrorCode> sendMsgProcess = retErrList.Take(20);
                result.ErrorCodes = sendMsgProcess;
                WebSessionProxy.OnEndRequest(this.Request);


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Important);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }
            return VNString.JSON_Serialize(result);
        }
        #endregion

        #region Device Monitor
        /// <summary>
        /// Method for CIO monitor to lookup device information
        /// </summary>
        /// <param name="request">device id.</param>
        /// <returns>JSON string of Asset properties.</returns>
        [HttpPost]
        public string DeviceMonitor(DeviceMonitorRequest request)
        {
            // Records what a device reports without using the caller's web session. A trusted
            // session is opened from the service logon file, and the asset is found by
            // SerialNumber or AssetTag. The reported user is written when given, and the stored
            // coordinates are replaced only when the reported position is more than 5 away by
            // CalculateDistanceKm.
            OperationResult<string> result = new OperationResult<string>();
            try
            {
                result.Result = true;

                #region Logging
                MqEventLog.LogInformation($"Device monitor details| Device:{request.Device}, User:{request.User}, Longitude: {request.LocationLongitude}, Latitude: {request.LocationLatitude}",
                    MqEventLog.EventLogLevel.Important, "DeviceMonitor");
                #endregion

                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();
                // When the trusted session cannot be opened, nothing is looked up and the result
                // stays true with no error code.
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    VNProject proj = session.OpenProject(VNProject.ProjTemplate.all_Resources);
                    int[] fieldsToScan = new int[] {
                             Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID
                        };
                    DtsRecord matchRecord = proj.Records.GetRecordWithAnyKey(request.Device, fieldsToScan);
                    if (matchRecord != null)
                    {
                        // The stored coordinates are read as decimals and serve as the reference
                        // point for the distance check.
                        decimal latLoc = matchRecord.GetFieldValueC(Asset.DtsFields.Location_Latitude);
                        decimal lonLoc = matchRecord.GetFieldValueC(Asset.DtsFields.Location_Longitude);
                        var fieldVals = proj.FieldValuesToSave();
                        // A null or empty user leaves Primary_User unchanged.
                        if (!string.IsNullOrEmpty(request.User))
                        {
                            fieldVals.Add(Asset.DtsFields.Primary_User, request.User);
                        }
                        // For example, a reported position 3 from the stored one keeps the old
                        // coordinates, while one 7 away overwrites both latitude and longitude.
                        if (GeoUtilities.CalculateDistanceKm(request.LocationLatitude, request.LocationLongitude, latLoc, lonLoc) > 5)
                        {
                            fieldVals.Add(Asset.DtsFields.Location_Latitude, request.LocationLatitude);
                            fieldVals.Add(Asset.DtsFields.Location_Longitude, request.LocationLongitude);
                        }
                        // Update runs even when neither the user nor the location changed, writing
                        // only the project's base values.
                        matchRecord.Update(fieldVals);
                    }
                    else
                    {
                        // An unknown device adds an error code but leaves Result true.
                        result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, $"Device with ID: {request.Device} does not exist.");
                    }
                }
                // The session opened here belongs to this method and is closed on the normal path.
                // No OnEndRequest applies, since the web session was never used.
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Important);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }

            return VNString.JSON_Serialize(result);
        }
        #endregion

        #region Check In and Out
        /// <summary>
        /// Adds Assets to a container
        /// </summary>
        /// <param name="request">OBject containing list of IDs, CheckInOut option and Project</param>
        /// <returns></returns>
        [HttpPost]
        public string AddListToContainer(DTSAssetsRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();
            try
            {
                result.Result = true;
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(VNProject.ProjTemplate.all_Resources);
                List<String> errList = new List<string>();
                List<ErrorCode> retErrList = new List<ErrorCode>();
                int recId = 0;
                // The container's serial number and asset tag both use this timestamped name,
                // precise to the second, so two containers made in the same second share a name.
                string cName = string.Format("Container {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                AssetCreator assetCreator = new AssetCreator(proj);
                var fieldVal = proj.FieldValuesToSave();
                fieldVal.Add(Asset.DtsFields.Track_As, (int)Asset.TrackAs.Container);
                fieldVal.Add(Asset.DtsFields.SerialNumber, cName);
                fieldVal.Add(Asset.DtsFields.AssetTag, cName);

                UpdatableDtsRecord.UpdateResults updateResults;
                // The container is created as the fixed ContainerResource asset type with Track_As
                // set to Container.
                recId = assetCreator.Create((int)Asset.ConstantAssetID.ContainerResource, fieldVal, out updateResults);
                if (recId > 0)
                {
                    DtsRecord record = proj.Records.GetRecord(recId);
                    DeclaredDtsField declaredDtsField = new DeclaredDtsField(Asset.DtsFields.Required_Assets.ID, Asset.DtsFields.Required_Assets.Name);
                    SubRecordCollection subRecords = new SubRecordCollection(record, declaredDtsField);
                    // An empty Values list adds an error, but the container created above is kept.
                    if (request.Values.Any())
                    {
                        int[] fieldsToScan = new int[] {
                        Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
                        // A revision of 0 skips the device updates and the increment, and adds no
                        // error message.
                        int revision = record.GetRevision();
                        if (revision != 0)
                        {

                            foreach (var deviceOption in request.Values)
                            {
                                DtsRecord dtsRecordToCheck = proj.Records.GetRecordWithAnyKey(deviceOption, fieldsToScan);
                                if (dtsRecordToCheck != null)
                                {
                                    dtsRecordToCheck.UpdateField(Asset.DtsFields.ToDoActions.ID, request.CheckOption);
                                }
                                else
                                {
                                    errList.Add(deviceOption);
                                }
                            }
                            // The container's revision is raised once after all devices are
                            // processed. For example, revision 1 becomes 2.
                            record.UpdateField(Asset.DtsFields.Revision.ID, revision + 1);
                        }
                    }
                    else
                    {
                        errList.Add("The list must contain items.");
                    }
                }
                else
                {
                    errList.Add("The container could not be created.");
                }




                foreach (string msg in errList)
                {
                    retErrList.Add(new ErrorCode()
                    {
                        ErrorId = ErrorId.RequestHandlerSystemException,
                        ErrorMessage = msg
                    });
                }
                // Only the first 20 messages are returned, as in CIOMultiple.
                IEnumerable<ErrorCode> sendMsgProcess = retErrList.Take(20);
                result.ErrorCodes = sendMsgProcess;
                WebSessionProxy.OnEndRequest(this.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Important);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.RequestHandlerSystemException, ex.Message);
            }

            return VNString.JSON_Serialize(result);
        }
        #endregion

        #region Asset Details
        /// <summary>
        /// used in showing Asset Details in CIO
        /// </summary>
        [HttpPost]
        public string GetData(GetDataRequest request)
        {
            // Searches the request's fields within a view and returns the match count. When
            // exactly one record matches, it also returns that record's ID and the detail XML
            // built from the view's template. An empty search or an exception leaves numRecsFound
            // at 0.
            RecData recData = new RecData();
            recData.numRecsFound = 0;
            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(this.Request);
                VNProject proj = sess.OpenProject(request.ProjID);
                // Starting from an empty array means an empty search text or empty field list
                // reports 0 matches.
                int[] matchRecordIDs = new int[0];
                MqEventLog.LogInformation("GetData " + request.Srch + " in fields " + string.Join<int>(",", request.SrchFlds),
                    MqEventLog.EventLogLevel.Debug, "GetData");

                if (!string.IsNullOrEmpty(request.Srch) && request.SrchFlds.Length > 0)
                {
                    matchRecordIDs = proj.Records.GetIDs(request.ViewID, request.SrchFlds, request.Srch);
                }
                // A null result from GetIDs skips this block, so numRecsFound stays 0.
                if (matchRecordIDs != null)
                {
                    MqEventLog.LogInformation("Found " + matchRecordIDs.Length + " matches");
                    // Several matches report only their count, with no ID and no XML.
                    if (matchRecordIDs.Length == 1)
                    {
                        int recordID = matchRecordIDs[0];
                        recData.id = recordID;
                        recData.xml = GetDataXML(recordID, request.ViewID, proj, sess.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB));
                    }
                    recData.numRecsFound = matchRecordIDs.Length;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return VNString.JSON_Serialize(recData);
        }

        /// <summary>
        /// Fills the view's TriggerValue text with values from the record's row. The row is loaded
        /// by the SQL from GetDataSQL, and each "[Column]" token is replaced by that column's
        /// escaped value. An empty SQL, an empty template or any exception returns an empty string.
        /// </summary>
        private string GetDataXML(int ID, int viewID, VNProject proj, VNDataStore dsWeb)
        {
            string xml = "";
            try
            {
                WebView view = new WebView(proj, viewID);
                string sql = GetDataSQL(dsWeb, view, ID);
                if (sql != "")
                {
                    string triggerValue = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.TriggerValue);
                    // Without a TriggerValue template there is nothing to fill, so the query is
                    // not run.
                    if (triggerValue != "")
                    {
                        DataSet recordSet = proj.ExecuteQuery(sql);

                        if (recordSet.Tables[0] != null && recordSet.Tables[0].Rows[0] != null)
                        {
                            xml = triggerValue;
                            // Every column of the first row is substituted. Tokens in the template
                            // with no matching column are left as they are.
                            foreach (DataColumn dc in recordSet.Tables[0].Columns)
                            {
                                string columnName = dc.ColumnName;
                                string val = MqCenUtils.IfNull(recordSet.Tables[0].Rows[0][columnName]);
                                if (columnName != "")
                                {
                                    // Backslashes are doubled first, and newlines then become the
                                    // two characters backslash and n. For example "a\b" becomes
                                    // "a\\b", and a line break becomes "\n" as text.
                                    val = val.Replace("\\", "\\\\");
                                    val = val.Replace("\n", "\\n");
                                    // SecurityElement.Escape then replaces <, >, &, quotes and
                                    // apostrophes with XML entities. For example "x<y" becomes
                                    // "x&lt;y".
                                    xml = xml.Replace("[" + columnName + "]", System.Security.SecurityElement.Escape(val));
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return xml;
        }

        /// <summary>
        /// Returns the record-loading SQL for a view with the record ID in place of "%1". Templates
        /// are cached per view ID in the process-wide GlobalState.WebFieldSQLs list. For example
        /// the template "... WHERE ID=%1" with ID 42 yields "... WHERE ID=42".
        /// </summary>
        private string GetDataSQL(VNDataStore dsWeb, WebView view, int ID)
        {
            string sql = "";
            try
            {
                string sqlTemplate = "";
                // The cache is shared by every request, and the first entry for a view ID wins.
                if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                {
                    sqlTemplate = GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID).SQL;
                }
                // On a cache miss the template is built from the view's form.
                if (sqlTemplate == "")
                {
                    DtsForm form = new DtsForm(view);
                    sqlTemplate = form.GetLoadRecordSQLTemplate();
                    // Empty templates are never cached, so a view without one is rebuilt on every
                    // call.
                    if (sqlTemplate != "")
                    {
                        WebFieldSQL webFieldSQL = new WebFieldSQL();
                        webFieldSQL.ViewID = view.ID;
                        webFieldSQL.SQL = sqlTemplate;
                        GlobalState.WebFieldSQLs.Add(webFieldSQL);
                    }
                }
                if (sqlTemplate != "")
                {
                    // Every "%1" in the template is replaced, not just the first.
                    sql = sqlTemplate.Replace("%1", ID.ToString());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return sql;
        }
        #endregion

        #region ExcelValidator
        /// <summary>
        /// Action to handle file validation request from CIO
        /// </summary>
        /// <param name="request">file name to be sent through json to run checks on</param>
        /// <returns></returns>
        [HttpPost]
        public string ExcelValidator(ExcelValidatorRequest request)
        {
            // No file is read. A non-blank ExcelFile name returns "Test Result," followed by that
            // name, and a blank one returns an empty string.
            string ret = string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(request.ExcelFile))
                {
                    ret = "Test Result," + request.ExcelFile;

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
        #endregion
    }
}
