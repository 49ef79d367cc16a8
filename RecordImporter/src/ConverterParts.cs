using MqCenCore;

namespace RecordImporter
{
    public partial class AssetConverter<S, U>
    {
        /// <summary>
        /// The assets project, which the assets are imported into.
        /// </summary>
        private VNProject _projectAssets;
        protected VNProject _project;
        protected VNProject _assetsProject;
    }

    public partial class AzureAssetImporter
    {
        private VNProject _assetProject;
    }

    public partial class GoogleUserImporter
    {
        private VNProject _usersProject;
    }

    public partial class UserImportRule
    {
        private VNProject _projectUsers;

        /// <summary>
        /// For a file of users that no saved rule describes: it imports from Excel with the file's
        /// own columns.
        /// </summary>
        public UserImportRule(MqCensusSessionCore session) : this(session, new ImportRule(session) { ImportSource = (int)ImportRule.SourceSystemType.Excel })
        {
        }
    }
}
