using CyneZo;
using MqUtilsNET;

using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// Gives a person an asset of a type, as the type's allocation rule allows: a type whose
    /// nAllocationLimit (asset types table) is above 0 allows a person that many at most.
    /// </summary>
    public class AssetAllocator
    {
        public const string FLD_ALLOCATION_LIMIT = "nAllocationLimit";

        private readonly VNProject _project;

        public AssetAllocator(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The new asset's ID; 0, with the reason, when the rule does not allow it (when
        /// checkLimit) or it cannot be saved.
        /// </summary>
        public int AssignBasedOnAllocationRule(int assetType, int personID, bool checkLimit, out string failureMessage)
        {
            if (checkLimit && LimitReached(assetType, personID, 0, out failureMessage)) return 0;
            FieldValueCollection values = _project.FieldValuesToSave();
            values.Add(Asset.DtsFields.Allocated_To_Person, personID);
            int id = new AssetCreator(_project).Create(assetType, values, out UpdatableDtsRecord.UpdateResults results);
            failureMessage = results.Message;
            return id;
        }

        /// <summary>
        /// Whether the type's rule allows the person no other asset of the type than the record
        /// exceptID, with the reason when it does not.
        /// </summary>
        public bool LimitReached(int assetType, int personID, int exceptID, out string failureMessage)
        {
            failureMessage = "";
            ChoiceTable types = _project.Fields.GetField(Asset.DtsFields.AssetType).ChoiceValues;
            SQLStatementBuilder limit = new SQLStatementBuilder();
            limit.Select(FLD_ALLOCATION_LIMIT, types.TableName);
            limit.AddEqualCondition(ChoiceTable.FLD_ID, assetType);
            int allowed = types.ChoicesDataStore.ExecuteScalar(limit).IfNullL();
            SQLStatementBuilder held = new SQLStatementBuilder();
            held.AddEqualCondition(Asset.DtsFields.AssetType, assetType);
            held.AddEqualCondition(Asset.DtsFields.Allocated_To_Person, personID);
            if (allowed <= 0 || _project.Records.GetIDs(held).Count(id => id != exceptID) < allowed) return false;
            failureMessage = "The person already has " + allowed + " assets of type " + types.GetName(assetType);
            MqEventLog.LogWarning("AssetAllocator: " + failureMessage);
            return true;
        }
    }

    /// <summary>
    /// What adding assets from the web app starts from: the asset types there are.
    /// </summary>
    public class AddAssetConfig
    {
        private readonly MqCensusSessionCore _session;

        public AddAssetConfig(MqCensusSessionCore session)
        {
            _session = session;
        }

        public AssetTypeCollection AssetTypes { get; private set; }

        public void Load()
        {
            AssetTypes = new AssetTypeCollection(_session.Projects.Get(VNProject.ProjTemplate.Asset));
        }
    }

    /// <summary>
    /// Several records given as values they share and, per record, a line of the values of the
    /// unique fields in their order, separated by tabs or commas.
    /// </summary>
    public class MultiDtsRecord
    {
        private readonly VNProject _project;
        private readonly List<FieldValue> _common;
        private readonly int[] _uniqueFields;

        public MultiDtsRecord(VNProject project, List<FieldValue> commonFieldValues, int[] uniqueFields)
        {
            _project = project;
            _common = commonFieldValues ?? new List<FieldValue>();
            _uniqueFields = uniqueFields ?? new int[0];
        }

        public FieldValueCollection GetFieldValues(string line)
        {
            FieldValueCollection values = _project.FieldValuesToSave();
            string[] cells = line.Split(line.Contains("\t") ? '\t' : ',');
            for (int i = 0; i < _uniqueFields.Length && i < cells.Length; i++)
            {
                Field field = _project.Fields.GetField(_uniqueFields[i]);
                if (field != null) values.Add(field, cells[i].Trim());
            }
            values.Add(_common.Select(v => new FieldValue { ID = v.ID, GlobalID = v.GlobalID, Name = v.Name, Value = v.Value, Notes = v.Notes }).ToList());
            return values;
        }
    }

    /// <summary>
    /// The records a record lists in a field, by their IDs separated by ";".
    /// </summary>
    public class SubRecordCollection
    {
        public SubRecordCollection(DtsRecord record, DeclaredDtsField field)
        {
            IDs = record.GetFieldValueS(field).Split(MultiChoiceValues.DELIMITER).Where(id => id.Trim() != "").Select(id => id.IfNullL()).ToList();
        }

        public List<int> IDs { get; }
    }
}
