/*
 * Deletes the demo records of the Asset and Users projects. Records whose Sample_Data field is Yes
 * give the IDs, and the project's record collection deletes them. The count and any error messages
 * go to the event log.
 */
using CyneZo;
using MqUtilsNET;

using System.Collections.Generic;

namespace MqCenCore
{
    /// <summary>
    /// The sample records of a new installation: the assets and accounts marked Sample_Data.
    /// </summary>
    public class SampleData
    {
        private readonly MqCensusSessionCore _session;

        public SampleData(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Deletes the sample assets and accounts.
        /// </summary>
        public void Remove()
        {
            Remove(_session.Projects.Get(VNProject.ProjTemplate.Asset), Asset.DtsFields.Sample_Data);
            Remove(_session.Projects.Get(VNProject.ProjTemplate.Users), UserAccount.DtsFields.Sample_Data);
        }

        private static void Remove(VNProject project, DeclaredDtsField sampleField)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(sampleField, (int)YesNo.Values.Yes);
            List<string> errors = new List<string>();
            int[] ids = project.Records.GetIDs(sql);
            // Delete collects errors instead of throwing, so one record that cannot be deleted
            // does not stop the rest; the logged count is of IDs found, not of successful
            // deletions.
            project.Records.Delete(ids, ref errors);
            MqEventLog.LogInformation("SampleData.Remove: " + ids.Length + " sample records removed from " + project.Name + (errors.Count > 0 ? ": " + string.Join("; ", errors) : ""));
        }
    }
}
