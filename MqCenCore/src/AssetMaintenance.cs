using CyneZo;

using System;
using System.Data;

namespace MqCenCore
{
    /// <summary>
    /// Asset data that follows from other data: the cost of an asset type.
    /// </summary>
    public class AssetMaintenance
    {
        /// <summary>
        /// The column of the asset types' table that holds a type's cost.
        /// </summary>
        public const string FLD_TYPE_COST = "nCost";

        private readonly MqCensusSessionCore _session;

        public AssetMaintenance(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Gives the assets without a cost of their own the cost of their type, where it has one.
        /// </summary>
        public void SetAssetTypeCost()
        {
            SetFromChoices(_session.Projects.Get(VNProject.ProjTemplate.Assets), Asset.DtsFields.AssetType, FLD_TYPE_COST, Asset.DtsFields.Cost);
        }

        /// <summary>
        /// For each choice of the choice field with a value in the column of its table, writes
        /// that value into the field of the assets with that choice whose field is empty.
        /// </summary>
        internal static void SetFromChoices(VNProject assets, DeclaredDtsField choiceField, string column, DeclaredDtsField field)
        {
            ChoiceTable choices = assets.Fields.GetField(choiceField).ChoiceValues;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(ChoiceTable.FLD_ID + ", " + column, choices.TableName);
            sql.AddCondition_IsNotNull(column);
            DataSet ds = choices.ChoicesDataStore.ExecuteQuery(sql);
            if (ds == null) return;
            foreach (DataRow choice in ds.Tables[0].Rows)
            {
                SQLStatementBuilder empty = new SQLStatementBuilder();
                empty.AddEqualCondition(choiceField, VNDataRow.GetL(choice, ChoiceTable.FLD_ID));
                empty.AddCondition_IsNull(field);
                FieldValueCollection values = assets.FieldValuesToSave();
                values.Add(field, choice[column]);
                assets.Records.Update(assets.Records.GetIDs(empty), values);
            }
        }
    }

    /// <summary>
    /// Sets the assets' warranty expiration from their purchase date and warranty length.
    /// </summary>
    public class WarrantyInfoUpdater
    {
        private readonly VNProject _assets;

        public WarrantyInfoUpdater(VNProject hardwareAssets)
        {
            _assets = hardwareAssets;
        }

        /// <summary>
        /// The expiration is the purchase date plus the warranty's months; assets without either
        /// are left as they are.
        /// </summary>
        public void Update()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(Asset.DtsFields.Purchase_Date);
            sql.AddCondition_IsNotNull(Asset.DtsFields.Warranty_Months);
            DataTable table = _assets.Records.Get(sql, 0, null);
            if (table == null) return;
            foreach (DataRow row in table.Rows)
            {
                DtsRecord asset = new DtsRecord(_assets, row);
                DateTime expiration = asset.GetFieldValueD(Asset.DtsFields.Purchase_Date).AddMonths(asset.GetFieldValueL(Asset.DtsFields.Warranty_Months));
                if (expiration != asset.GetFieldValueD(Asset.DtsFields.Warranty_Expiration))
                    asset.UpdateField(Asset.DtsFields.Warranty_Expiration, expiration);
            }
        }
    }

    /// <summary>
    /// Sets the assets' current value by straight-line depreciation of their cost.
    /// </summary>
    public class DepreciationCalculator
    {
        private const double DAYS_PER_YEAR = 365.25;

        private readonly MqCensusSessionCore _session;

        public DepreciationCalculator(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The value is the cost less its share for the years since the purchase out of the
        /// useful life, and not below 0. Assets without a cost, a purchase date or a useful life
        /// are left as they are.
        /// </summary>
        public void Calculate()
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(Asset.DtsFields.Cost);
            sql.AddCondition_IsNotNull(Asset.DtsFields.Purchase_Date);
            sql.AddCondition_IsNotNull(Asset.DtsFields.Useful_Life_Years);
            DataTable table = assets.Records.Get(sql, 0, null);
            if (table == null) return;
            foreach (DataRow row in table.Rows)
            {
                DtsRecord asset = new DtsRecord(assets, row);
                int life = asset.GetFieldValueL(Asset.DtsFields.Useful_Life_Years);
                if (life <= 0) continue;
                double years = (DateTime.Now - asset.GetFieldValueD(Asset.DtsFields.Purchase_Date)).TotalDays / DAYS_PER_YEAR;
                double value = Convert.ToDouble(asset.GetFieldValue(Asset.DtsFields.Cost)) * (1 - years / life);
                asset.UpdateField(Asset.DtsFields.Current_Value, Math.Round(Math.Max(0, value), 2));
            }
        }
    }

    /// <summary>
    /// The organizational units: the choices of the assets' Organizational_Unit field. A unit
    /// may name a location for its assets.
    /// </summary>
    public class OrganizationalUnitCollection
    {
        /// <summary>
        /// The column of the units' table that holds the ID of a unit's location.
        /// </summary>
        public const string FLD_LOCATION_ID = "nLocationID";

        private readonly MqCensusSessionCore _session;

        public OrganizationalUnitCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Gives the assets without a location the location of their unit, where it has one.
        /// </summary>
        public void ExecuteAssetMaintenanceTasks()
        {
            AssetMaintenance.SetFromChoices(_session.Projects.Get(VNProject.ProjTemplate.Assets), Asset.DtsFields.Organizational_Unit, FLD_LOCATION_ID, Asset.DtsFields.Location);
        }
    }
}
