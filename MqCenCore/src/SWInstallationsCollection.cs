using CyneZo;
using MqUtilsNET;

using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// The software installations, with the licences allocated to them: the assets of the
    /// installation's asset type.
    /// </summary>
    public class SWInstallationsCollection
    {
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// The records are read when asked for, whatever forUpdate says.
        /// </summary>
        public SWInstallationsCollection(MqCensusSessionCore session, bool forUpdate)
        {
            _session = session;
        }

        /// <summary>
        /// Gives each installation that meets the where text and has no valid licence a free one
        /// of its type. An allocation to an asset that no longer exists, has another type or is
        /// allocated to an earlier installation is cleared when no free licence takes its place.
        /// The installations left without a licence are logged, counted per type.
        /// </summary>
        public void ReconcileWithAssetInstances(string whereSql)
        {
            VNProject installations = _session.Projects.Get(VNProject.ProjTemplate.SWInstallations);
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            DataTable table = installations.Records.Get(whereSql, new[] { SWInstallation.DtsFields.ID.Name, SWInstallation.DtsFields.Asset_Type.Name, SWInstallation.DtsFields.Asset_Instance.Name });
            if (table == null) return;
            foreach (IGrouping<int, DataRow> type in table.Rows.Cast<DataRow>().GroupBy(r => VNDataRow.GetL(r, SWInstallation.DtsFields.Asset_Type.Name)))
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.AddEqualCondition(Asset.DtsFields.AssetType, type.Key);
                int[] licences = assets.Records.GetIDs(sql);
                HashSet<int> allocated = new HashSet<int>();
                // The valid allocations are kept before any free licence is handed out.
                List<DataRow> unlicensed = new List<DataRow>();
                foreach (DataRow row in type)
                {
                    if (!licences.Contains(Instance(row)) || !allocated.Add(Instance(row))) unlicensed.Add(row);
                }
                int missing = 0;
                foreach (DataRow row in unlicensed)
                {
                    int free = licences.FirstOrDefault(l => !allocated.Contains(l));
                    if (free == 0) missing++;
                    if (free == 0 && Instance(row) == 0) continue;
                    FieldValueCollection values = installations.FieldValuesToSave();
                    values.Add(SWInstallation.DtsFields.Asset_Instance, free == 0 ? (object)FieldValueCollection.NULL_VALUE : free);
                    installations.Records.Update(VNDataRow.GetL(row, SWInstallation.DtsFields.ID.Name), values);
                    allocated.Add(free);
                }
                if (missing > 0)
                    MqEventLog.LogWarning("ReconcileWithAssetInstances: " + missing + " installation(s) of asset type " + type.Key + " have no licence");
            }
        }

        private static int Instance(DataRow row) => VNDataRow.GetL(row, SWInstallation.DtsFields.Asset_Instance.Name);
    }
}
