using CyneZo;

using System;
using System.Data;
using System.IO;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A project: a main table of records in one of the stores, with the fields of the field
    /// table. Each template is one project, and its ID is the template's number.
    /// </summary>
    public class VNProject
    {
        /// <summary>
        /// Names of the same project share its number.
        /// </summary>
        public enum ProjTemplate
        {
            Configuration = 1,
            EmailsMgmnt = Configuration,
            System_Configurations = Configuration,
            EMailIntegrOAuth2 = Configuration,
            Asset = 2,
            Assets = Asset,
            HardwareAssets = Asset,
            AdvancedAssetsManagement = Asset,
            all_Resources = Asset,
            CenGSuite = Asset,
            Users = 3,
            AL = Users,
            SWInstallations = 4,
            MoneyTransactions = 5,
            EMails = 6
        }

        public enum DefaultProjectTemplate
        {
            Configuration = (int)ProjTemplate.Configuration,
            Asset = (int)ProjTemplate.Asset
        }

        /// <summary>
        /// Integration records the code names; none is fixed here.
        /// </summary>
        public enum IntegrationRecordId
        {
            ObdaniaGsuite = 0
        }

        public enum ProjectFeature
        {
            ECDM = 1,
            Notifications = 2
        }

        public const string FLD_ID = "nID";
        public const string FLD_NAME = "tName";
        public const string FLD_TEMPLATE_ID = "nTemplateID";
        public const string FLD_TABLE_NAME = "tTableName";
        public const string FLD_TABLE_DS_TYPE = "nTableDSType";
        /// <summary>
        /// The project's features, as ProjectFeature names separated by ";".
        /// </summary>
        public const string FLD_FEATURES = "tFeatures";

        private FieldCollection _fields;
        private readonly string _features;

        internal VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = VNDataRow.GetL(row, FLD_ID);
            Name = VNDataRow.Get(row, FLD_NAME);
            TemplateID = (ProjTemplate)VNDataRow.GetL(row, FLD_TEMPLATE_ID);
            TableName = VNDataRow.Get(row, FLD_TABLE_NAME);
            TableDSType = (VNDataStore.DataStoreType)VNDataRow.GetL(row, FLD_TABLE_DS_TYPE);
            _features = VNDataRow.Get(row, FLD_FEATURES);
            Records = new RecordCollection(this);
            Queries = new QueryCollection(this);
        }

        public MqCensusSessionCore Session { get; }
        public int ID { get; }
        public string Name { get; }
        public ProjTemplate TemplateID { get; }
        public string TableName { get; }
        public VNDataStore.DataStoreType TableDSType { get; }
        public RecordCollection Records { get; }
        public QueryCollection Queries { get; }
        public ListLayoutCollection ListLayouts => new ListLayoutCollection(this);

        public FieldCollection Fields => _fields ?? (_fields = new FieldCollection(VNDataStores, ID));

        public VNDataStoreCollection VNDataStores => Session.DataStores;

        public VNDataStore DataStore(VNDataStore.DataStoreType type) => Session.DataStore(type);

        /// <summary>
        /// Runs the query on the store of the project's table.
        /// </summary>
        public DataSet ExecuteQuery(string sql) => DataStore(TableDSType).ExecuteQuery(sql);

        public bool SupportsFeature(ProjectFeature feature)
        {
            return _features.Split(MultiChoiceValues.DELIMITER).Any(f => string.Equals(f.Trim(), feature.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The project's folder for temporary data files.
        /// </summary>
        public string DataFilesTempLocation => Path.Combine(BRAVOVIOInstallationPaths.TempFolder(), ID.ToString());

        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection(this);

        /// <summary>
        /// Reads the project's fields; the project has nothing else to open or to close.
        /// </summary>
        public void Open() => _fields = Fields;

        public void Close()
        {
        }
    }
}
