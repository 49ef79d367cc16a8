using CyneZo;

namespace MqCenCore
{
    public partial class ApplicationSetup
    {
        /// <summary>
        /// Adds the columns of the asset maintenance to the choice tables: an asset type's cost
        /// and allocation limit, and an organizational unit's location.
        /// </summary>
        private static void SetupAssetMaintenance(VNDataStore dts)
        {
            CreateTable(dts, Asset.DtsFields.AssetType.ChoiceTable, new[] { AssetMaintenance.FLD_TYPE_COST + " DOUBLE", AssetAllocator.FLD_ALLOCATION_LIMIT + " INTEGER" });
            CreateTable(dts, Asset.DtsFields.Organizational_Unit.ChoiceTable, new[] { OrganizationalUnitCollection.FLD_LOCATION_ID + " INTEGER" });
        }
    }
}
