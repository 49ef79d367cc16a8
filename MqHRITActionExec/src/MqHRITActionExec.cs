/*
 * Walks every asset that has a person allocated and looks that person up in the users project.
 * When the user's State is Inactive, it clears the allocation and sets the asset's status to in
 * stock. One try block wraps the whole loop, so the first exception ends the pass, is logged, and
 * leaves the remaining assets for a later call.
 */
using CyneZo;
using MqCenCore;
using MqUtilsNET;

using System;
using System.Linq;

namespace MqHRITActionExec
{
    /// <summary>
    /// The IT actions that follow from people's changes: the assets allocated to a user who is
    /// no longer active (State Inactive) go back to stock.
    /// </summary>
    public class MqHRITActionExec
    {
        public void ExecuteActions(MqCensusSessionCore session)
        {
            try
            {
                VNProject users = session.Projects.Get(VNProject.ProjTemplate.Users);
                VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Asset);
                SQLStatementBuilder allocated = new SQLStatementBuilder();
                allocated.AddCondition_IsNotNull(Asset.DtsFields.Allocated_To_Person);
                foreach (DtsRecord asset in assets.Records.GetIDs(allocated).Select(id => assets.Records.GetRecord(id)))
                {
                    int userID = asset.GetFieldValueL(Asset.DtsFields.Allocated_To_Person);
                    DtsRecord user = userID > 0 ? users.Records.GetRecord(userID) : null;
                    // An allocation of 0 or below, a user that cannot be found, or any state other
                    // than Inactive leaves the asset untouched.
                    if (user == null || user.GetFieldValueL(UserAccount.DtsFields.State) != (int)UserAccount.State.Inactive) continue;

                    FieldValueCollection values = new FieldValueCollection(assets);
                    values.Add(Asset.DtsFields.Allocated_To_Person, null);
                    values.Add(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.InStock);
                    asset.Update(values);
                    MqEventLog.LogInformation("MqHRITActionExec: asset " + asset.ID + " of inactive user " + userID + " returned to stock");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
