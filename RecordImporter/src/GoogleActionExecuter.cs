using MqCenCore;
using MqUtilsNET;
using CyneZo;
using System;
using System.Collections.Generic;
using System.Linq;
using EventLog = MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public class GoogleActionExecuter
    {
        /// <summary>
        /// Supplies DirectoryService for all API calls, plus ImportRule, whose TenantID addresses
        /// the customer and whose ID selects which assets are processed.
        /// </summary>
        GoogleConnector _gc;
        private MqCensusSessionCore _session;
        /// <summary>
        /// The action name sent for every deprovision request; the specific reason travels
        /// separately in DeprovisionReason.
        /// </summary>
        private const string DEPROVISION = @"deprovision";

        public GoogleActionExecuter(GoogleConnector gc, MqCensusSessionCore session)
        {
            this._gc = gc;
            this._session = session;
        }

        /// <summary>
        /// Runs at most 10 rounds, each taking up to 20 assets not yet handled in this call, so one
        /// call handles at most 200 actions. The return value reflects only the last asset handled.
        /// </summary>
        public bool ExecutePendingActions()
        {
            bool retVal = false;
            try
            {
                VNProject assetsProj = this._session.Projects.Get(VNProject.ProjTemplate.Assets);
                List<int> handledIDs = new List<int>();
                for (int n = 0; n < 10; n++)
                {
                    List<AssetBase> assetsWithPendingActions = GetAssetsWithPendingAction(assetsProj, this._gc.ImportRule.ID, handledIDs);
                    if (assetsWithPendingActions == null || assetsWithPendingActions.Count <= 0)
                    {
                        break; //we are done with all the pending actions. No more assets with actions.
                    }

                    int cntr = 0;
                    foreach (AssetBase assetToActUpon in assetsWithPendingActions)
                    {
                        // Each asset gets a fresh field collection that Execute fills. The
                        // collection is saved even when the action fails, so the failure note
                        // reaches ActivityLog.
                        FieldValueCollection fieldsToUpdateAfterExecute = assetsProj.FieldValuesToSave();
                        retVal = Execute(assetToActUpon, assetToActUpon.ToDoActions, fieldsToUpdateAfterExecute);
                        handledIDs.Add(assetToActUpon.ID);
                        cntr++;
                        if (cntr == 1 || (cntr % 100) == 0)
                        {
                            EventLog.LogInformation(@"Already executed pending actions on " + cntr + @" assets out of a total of " + assetsWithPendingActions.Count);
                        }
                        assetsProj.Records.GetRecord(assetToActUpon.ID).Update(fieldsToUpdateAfterExecute);

                        if (retVal)
                        {
                            // SyncDevice runs only after a successful action, so the record can
                            // reflect the device's new state.
                            this._gc.SyncDevice(assetToActUpon);
                        }
                    }
                    // The two-second pause follows every batch, including the last one before the
                    // round limit ends the loop.
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }

        private static List<AssetBase> GetAssetsWithPendingAction(VNProject assetsProj, int integrationRecID, List<int> handledIDs)
        {
            const int BATCH_SIZE = 20;
            List<AssetBase> assetsWithPendingActions = null;
            SQLStatementBuilder cmdToGetDevicesWithActionsPending = new SQLStatementBuilder();
            cmdToGetDevicesWithActionsPending.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
            cmdToGetDevicesWithActionsPending.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
            // One not-equal condition is added per handled ID, so the query grows with each batch:
            // by round 10, up to 180 IDs are excluded.
            foreach (int handledID in handledIDs)
                cmdToGetDevicesWithActionsPending.AddNotEqualCondition(Asset.DtsFields.ID.Name, handledID);
            System.Data.DataTable assetsActionPending = assetsProj.Records.Get(cmdToGetDevicesWithActionsPending, BATCH_SIZE, new string[] { Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name, Asset.DtsFields.ToDoActions.Name });
            if (assetsActionPending != null && assetsActionPending.Rows.Count > 0)
            {
                assetsWithPendingActions = new List<AssetBase>();
                foreach (System.Data.DataRow row in assetsActionPending.Rows)
                {
                    VNDataRow dbRow = new VNDataRow(row);

                    AssetBase asset = new AssetBase(assetsProj);
                    asset.ID = dbRow.GetL(Asset.DtsFields.ID.Name);
                    asset.ExternalID = dbRow.Get(Asset.DtsFields.ExternalID.Name);
                    asset.ToDoActions = dbRow.Get(Asset.DtsFields.ToDoActions.Name);

                    assetsWithPendingActions.Add(asset);
                }
                EventLog.LogInformation(@"Number of devices to process now with pending action (max of per cycle" + BATCH_SIZE + @"): " + assetsWithPendingActions.Count);
            }

            return assetsWithPendingActions;
        }

        /// <summary>
        /// Member names are sent as-is through ToString, as the action or the deprovision reason,
        /// so renaming or recasing a member changes the value Google receives.
        /// </summary>
        private enum GoogleDeviceAction
        {
            different_model_replacement,
            retiring_device,
            same_model_replacement,
            upgrade_transfer,
            disable,
            reenable
        }

        /// <summary>
        /// As with GoogleDeviceAction, the member name itself becomes the CommandType string in the
        /// request.
        /// </summary>
        private enum CommandType
        {
            COMMAND_TYPE_UNSPECIFIED, //This value is unused.
            REBOOT, //REBOOT Device reboot.
            TAKE_A_SCREENSHOT, //TAKE_A_SCREENSHOT Device screenshot.
            SET_VOLUME, //SET_VOLUME Device volume change.
            WIPE_USERS, //WIPE_USERS Wipe all local user information.
            REMOTE_POWERWASH //REMOTE_POWERWASH Powerwash device.
        }

        /// <summary>
        /// Sends a single named action for the device's ExternalID. A null or empty error string
        /// from the API counts as success. Any other returned string is logged and passed back
        /// through message.
        /// </summary>
        private bool ExecuteSimpleAction(AssetBase asset, GoogleDeviceAction action, out string message)
        {
            bool success = false;
            message = "";
            EventLog.LogInformation(@"Executing the action " + action + " on device:" + asset.ExternalID, EventLog.EventLogLevel.Always);
            try
            {
                var req_content = new Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDeviceAction
                {
                    Action = action.ToString()
                };
                // Only ExternalID identifies the device to Google, while the internal ID and
                // serial number appear only in log text.
                string returned_error = this._gc.DirectoryService.Chromeosdevices.Action(req_content, this._gc.ImportRule.TenantID, asset.ExternalID).Execute();
                if (string.IsNullOrEmpty(returned_error))
                {
                    //no errors
                    EventLog.LogInformation(@"Successfully executed the action " + action + " on device with VZ ID:" + asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID);
                    success = true;
                }
                else
                {
                    EventLog.LogError(@"Error executing the action " + action + " on device with VZ ID:" + asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID + ":\n" + returned_error);
                    message = returned_error;
                }
            }
            catch (Exception e)
            {
                // This is not an else-if, so the quota check below still runs and its else branch
                // overwrites this message.
                if (e.Message.IndexOf("Illegal device state transition", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    string note_msg = @"Device with VZ ID: " + asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID + @" seems to be already in the requested state [" + action + @"] in Google. ";
                    message = note_msg + "\n" + e.Message;
                    // An illegal state transition means the device is already in the target state,
                    // so it counts as success and the queued action gets cleared.
                    success = true; //we can set this to true, coz we want the VZ action field to be in the same state as it is in Google. 
                                    //Hence we will indicate SUCCESS edgee case, we want the state to be in sync.
                }
                if (e.Message.IndexOf("quota exceeded", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    string err_msg = @"QUOTA EXCEEDED: Failed to execute the action [" + action + @"] on device with VZ ID: " + asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID;
                    message = err_msg + "\n" + e.Message.Substring(0, Math.Min(100, e.Message.Length));
                    success = false; //we want to try this again
                }
                else
                {
                    string err_msg = @"Failed to execute the action [" + action + @"] on device with VZ ID: " + asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID;
                    EventLog.LogError(e, err_msg);
                    message = err_msg + "\n" + e.Message;
                }
            }
            return success;
        }

        /// <summary>
        /// Sends the "deprovision" action with the enum name as the reason. An empty deviceID makes
        /// no API call and returns false with an empty message, which Execute then records as a
        /// failure.
        /// </summary>
        private bool DeprovisionDevice(string deviceID, GoogleDeviceAction action, out string message)
        {
            bool success = false;
            message = "";
            if (!string.IsNullOrEmpty(deviceID))
            {
                EventLog.LogInformation("Device:" + deviceID + " reason:" + action, EventLog.EventLogLevel.Always);
                try
                {
                    var req_content = new Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDeviceAction
                    {
                        Action = GoogleActionExecuter.DEPROVISION,
                        DeprovisionReason = action.ToString()
                    };
                    string returned_error = this._gc.DirectoryService.Chromeosdevices.Action(req_content, this._gc.ImportRule.TenantID, deviceID).Execute();
                    if (string.IsNullOrEmpty(returned_error))
                    {
                        EventLog.LogInformation(@"Device:" + deviceID + " was deprovisioned in Google. Reason:" + action);
                        success = true;
                    }
                    else
                    {
                        EventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + returned_error);
                        message = returned_error;
                    }
                }
                catch (Exception e)
                {
                    string err_msg = @"Device: " + deviceID + @" was NOT deprovisioned in Google. Action was:" + action;
                    EventLog.LogError(e, err_msg);
                    message = err_msg + "\n" + e.Message;
                }
            }
            return success;
        }

        /// <summary>
        /// Deprovision group:
        /// different_model_replacement 	Replacing with device of different model
        /// retiring_device 	Retiring device (the device is no longer used and is not being replaced)
        /// same_model_replacement 	Warranty replacement with a device of the same model
        /// upgrade_transfer 	Enterprise Upgrade Certificate Transfer
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="actionNameOrID"></param>
        /// <returns></returns>
        public bool Execute(AssetBase asset, string actionNameOrID, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            bool retVal = false;
            try
            {
                Asset.Action action;
                int actionID = actionNameOrID.IfNullL();
                if (actionID == 0)
                {
                    action = (Asset.Action)Enum.Parse(typeof(Asset.Action), actionNameOrID, true);
                }
                else
                {
                    // A number with no matching Asset.Action member still casts without error and
                    // reaches the default branch of the enum overload.
                    action = (Asset.Action)actionID;
                }
                retVal = Execute(asset, action, fieldsToUpdateAfterExecute);

            }
            catch (Exception e)
            {
                EventLog.LogInformation(@"Cannot execute action " + actionNameOrID + @" on device with VZ ID: " + asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID);
                EventLog.LogError(e);
            }
            return retVal;
        }

        /// <summary>
        /// Dispatches to one of three Google call styles and then records the outcome. Any action
        /// with no case here, including a cast from an unknown number, returns false and logs a
        /// failure note with an empty reason.
        /// </summary>
        public bool Execute(AssetBase asset, Asset.Action action, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            bool retVal = false;
            string message = "";

            switch (action)
            {
                case Asset.Action.REPLACE_DIFFERENT_MODEL:
                    retVal = this.DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.different_model_replacement, out message);
                    break;
                case Asset.Action.RETIRE_DEVICE:
                    retVal = this.DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.retiring_device, out message);
                    break;
                case Asset.Action.REPLACE_SAME_MODEL:
                    retVal = this.DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.same_model_replacement, out message);
                    break;
                case Asset.Action.UPGRADE_TRANSFER:
                    retVal = this.DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.upgrade_transfer, out message);
                    break;
                case Asset.Action.DISABLE_DEVICE:
                    retVal = this.ExecuteSimpleAction(asset, GoogleDeviceAction.disable, out message);
                    break;
                case Asset.Action.ENABLE_DEVICE:
                    retVal = this.ExecuteSimpleAction(asset, GoogleDeviceAction.reenable, out message);
                    break;
                case Asset.Action.CMD_START_DEVICE_POWERWASH:
                    retVal = this.IssueCommand(asset.ExternalID, CommandType.REMOTE_POWERWASH, out message);
                    break;
                case Asset.Action.CMD_START_DEVICE_WIPE_USERS:
                    retVal = this.IssueCommand(asset.ExternalID, CommandType.WIPE_USERS, out message);
                    break;
                case Asset.Action.CMD_REBOOT_DEVICE:
                    retVal = this.IssueCommand(asset.ExternalID, CommandType.REBOOT, out message);
                    break;
                default:
                    EventLog.LogInformation(@"Could not find a valid action to execute for device with VZ ID: " + 
                        asset.ID + @", SN:" + asset.SerialNumber + @", Google ID:" + asset.ExternalID + @". Action specified was:" + action);
                    break;
            }

            string message_to_save = "";
            if (retVal)
            {
                message_to_save = @"The action " + action + @" was executed successfully on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT);
                fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ToDoActions, FieldValueCollection.NULL_VALUE, message_to_save);
            }
            else
            {
                message_to_save = @"The action " + action + @" failed to execute on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + ".\n" + message;
                fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ActivityLog, message_to_save + Environment.NewLine, "");
            }
            return retVal;
        }

        /// <summary>
        /// Issues a device command through the customer devices endpoint. Success needs a returned
        /// CommandId greater than 0; a null response or a missing or zero ID counts as failure. An
        /// empty deviceID makes no call and returns false.
        /// </summary>
        private bool IssueCommand(string deviceID, CommandType command, out string message)
        {
            bool success = false;
            message = "";
            if (!string.IsNullOrEmpty(deviceID))
            {
                EventLog.LogInformation(@"Device:" + deviceID, EventLog.EventLogLevel.Always);
                try
                {
                    var req_content = new Google.Apis.Admin.Directory.directory_v1.Data.DirectoryChromeosdevicesIssueCommandRequest
                    {
                        CommandType = command.ToString()
                    };
                    long? cmdID = this._gc.DirectoryService.Customer.Devices.Chromeos.IssueCommand(req_content, this._gc.ImportRule.TenantID, deviceID).Execute()?.CommandId;
                    if (cmdID != null && cmdID > 0)
                    {
                        EventLog.LogInformation(@"The device:" + deviceID + " was sent a command:" + command + @". Google returned a command id:" + cmdID);
                        success = true;
                    }
                    else
                    {
                        message = @"Error, invalid response from Google to the command " + 
                            command + @" sent to the device: " + deviceID;
                        EventLog.LogError(message);
                    }
                }
                catch (Exception e)
                {
                    EventLog.LogError(e);
                    message = e.Message;
                }
            }
            return success;
        }
    }
}
