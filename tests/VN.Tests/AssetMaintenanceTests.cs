/*
 * Checks the asset upkeep jobs: each test writes records through the base class's Create helper,
 * runs one or two jobs over the whole project and reads fields back with Value. Besides the values
 * a job must fill in, the assertions cover what it must leave alone: an asset's own values are
 * kept, stale links are cleared, and nothing is written where an input is absent.
 */
using CyneZo;
using MqCenCore;

using System;
using Xunit;

namespace VN.Tests
{
    public class AssetMaintenanceTests : InstallationTest
    {
        private VNProject Installations => _session.Projects.Get(VNProject.ProjTemplate.SWInstallations);

        /// <summary>
        /// Returns the stored value boxed as object, so Assert.Equal compares type as well as
        /// value: a cost reads back as a double and a location as an int ID.
        /// </summary>
        private object Value(VNProject project, int id, DeclaredDtsField field) => project.Records.GetRecord(id).GetFieldValue(field);

        [Fact]
        public void TypeCostAndUnitLocationFillOnlyEmptyFields()
        {
            VNDataStore dts = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB);
            // Only the desktop type is given a cost, so the pad asset created below has no type
            // cost to take and its Cost must stay null.
            dts.ExecuteNonQuery("UPDATE tblAssetTypes SET nCost = 799.5 WHERE nID = " + (int)Asset.AssetType.Device_Desktop);
            int unit = Assets.Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues.AddChoiceToDB("/North");
            int north = new VNLocation(_session) { ShortName = "North" }.Add();
            int south = new VNLocation(_session) { ShortName = "South" }.Add();
            // Links the new unit to the north location; the unit job is expected to copy it to
            // assets in that unit whose Location is empty.
            dts.ExecuteNonQuery("UPDATE tblOrganizationalUnits SET nLocationID = " + north + " WHERE nID = " + unit);
            int plain = Create(Assets, (Asset.DtsFields.AssetType, (int)Asset.AssetType.Device_Desktop), (Asset.DtsFields.Organizational_Unit, unit));
            // This asset already has its own cost and a south location, so both jobs must keep its
            // values.
            int own = Create(Assets, (Asset.DtsFields.AssetType, (int)Asset.AssetType.Device_Desktop), (Asset.DtsFields.Cost, 500),
                (Asset.DtsFields.Organizational_Unit, unit), (Asset.DtsFields.Location, south));
            int pad = Create(Assets, (Asset.DtsFields.AssetType, (int)Asset.AssetType.Device_Pad));

            new AssetMaintenance(_session).SetAssetTypeCost();
            new OrganizationalUnitCollection(_session).ExecuteAssetMaintenanceTasks();

            Assert.Equal(799.5, Value(Assets, plain, Asset.DtsFields.Cost));
            Assert.Equal(north, Value(Assets, plain, Asset.DtsFields.Location));
            // Written as the int 500 but compared as 500.0, because the stored cost reads back as
            // a double.
            Assert.Equal(500.0, Value(Assets, own, Asset.DtsFields.Cost));
            Assert.Equal(south, Value(Assets, own, Asset.DtsFields.Location));
            Assert.Null(Value(Assets, pad, Asset.DtsFields.Cost));
        }

        [Fact]
        public void ReconcileAllocatesFreeLicencesKeepsValidOnesAndClearsStaleOnes()
        {
            int type = (int)Asset.AssetType.Device_Desktop;
            // Two licence assets of the desktop type, and below one pad asset whose type differs
            // from all three installations.
            int licence1 = Create(Assets, (Asset.DtsFields.AssetType, type));
            int licence2 = Create(Assets, (Asset.DtsFields.AssetType, type));
            int otherType = Create(Assets, (Asset.DtsFields.AssetType, (int)Asset.AssetType.Device_Pad));
            int unallocated = Create(Installations, (SWInstallation.DtsFields.Asset_Type, type));
            int valid = Create(Installations, (SWInstallation.DtsFields.Asset_Type, type), (SWInstallation.DtsFields.Asset_Instance, licence1));
            // Points at the pad asset, whose type does not match the installation's Asset_Type, so
            // this link is stale.
            int stale = Create(Installations, (SWInstallation.DtsFields.Asset_Type, type), (SWInstallation.DtsFields.Asset_Instance, otherType));

            // The argument is SQL condition text with the column name in brackets, limiting
            // reconciliation to installations that have an Asset_Type.
            new SWInstallationsCollection(_session, false).ReconcileWithAssetInstances(" [" + SWInstallation.DtsFields.Asset_Type.Name + "] IS NOT NULL ");

            // The valid allocation keeps its licence though the unallocated installation comes first.
            Assert.Equal(licence2, Value(Installations, unallocated, SWInstallation.DtsFields.Asset_Instance));
            Assert.Equal(licence1, Value(Installations, valid, SWInstallation.DtsFields.Asset_Instance));
            Assert.Null(Value(Installations, stale, SWInstallation.DtsFields.Asset_Instance));
        }

        [Fact]
        public void WarrantyEndsMonthsAfterPurchaseAndValueDepreciatesStraightToZero()
        {
            // Thirteen months after the 31st of January lands in a February with no 31st, so the
            // expected end is the last day of that February.
            int warranty = Create(Assets, (Asset.DtsFields.Purchase_Date, new DateTime(2020, 1, 31)), (Asset.DtsFields.Warranty_Months, 13));
            // Cost 1000 over 4 years loses 250 a year, and 365.25 days is one average year, so
            // about 750 is left; the assertion compares it to one decimal place.
            int yearOld = Create(Assets, (Asset.DtsFields.Cost, 1000), (Asset.DtsFields.Purchase_Date, DateTime.Now.AddDays(-365.25)), (Asset.DtsFields.Useful_Life_Years, 4));
            // Five years exceed the four-year life, so a straight line would give −250; the test
            // expects the value held at zero.
            int spent = Create(Assets, (Asset.DtsFields.Cost, 1000), (Asset.DtsFields.Purchase_Date, DateTime.Now.AddYears(-5)), (Asset.DtsFields.Useful_Life_Years, 4));
            int noLife = Create(Assets, (Asset.DtsFields.Cost, 1000), (Asset.DtsFields.Purchase_Date, DateTime.Now), (Asset.DtsFields.Useful_Life_Years, 0));

            new WarrantyInfoUpdater(Assets).Update();
            new DepreciationCalculator(_session).Calculate();

            Assert.Equal(new DateTime(2021, 2, 28), Value(Assets, warranty, Asset.DtsFields.Warranty_Expiration));
            Assert.Null(Value(Assets, yearOld, Asset.DtsFields.Warranty_Expiration));
            Assert.Equal(750, (double)Value(Assets, yearOld, Asset.DtsFields.Current_Value), 1);
            Assert.Equal(0.0, Value(Assets, spent, Asset.DtsFields.Current_Value));
            Assert.Null(Value(Assets, noLife, Asset.DtsFields.Current_Value));
            Assert.Null(Value(Assets, warranty, Asset.DtsFields.Current_Value));
        }

        [Fact]
        public void EachAssetWithACostGetsOneMoneyTransaction()
        {
            VNProject transactions = _session.Projects.Get(VNProject.ProjTemplate.MoneyTransactions);
            int dated = Create(Assets, (Asset.DtsFields.Name, "Laptop"), (Asset.DtsFields.Cost, 300.25), (Asset.DtsFields.Purchase_Date, new DateTime(2024, 5, 1)));
            int undated = Create(Assets, (Asset.DtsFields.Cost, 50));
            int free = Create(Assets, (Asset.DtsFields.Name, "Free"));

            new MoneyTransactionMonitor().Process(_session);
            // The second pass must not add transactions for assets that already have one, hence
            // the count of two.
            new MoneyTransactionMonitor().Process(_session);

            Assert.Equal(2, transactions.Records.GetIDs(new SQLStatementBuilder()).Length);
            DtsRecord transaction = transactions.Records.GetRecord((int)Value(Assets, dated, Asset.DtsFields.Related_Money_Transaction));
            Assert.Equal(300.25, transaction.GetFieldValue(MoneyTransaction.DtsFields.Amount));
            Assert.Equal(new DateTime(2024, 5, 1), transaction.GetFieldValueD(MoneyTransaction.DtsFields.Transaction_Date));
            Assert.Equal(dated, transaction.GetFieldValueL(MoneyTransaction.DtsFields.Asset));
            transaction = transactions.Records.GetRecord((int)Value(Assets, undated, Asset.DtsFields.Related_Money_Transaction));
            // The undated asset's transaction is dated today; only the date part is compared
            // because the time of day may differ.
            Assert.Equal(DateTime.Today, transaction.GetFieldValueD(MoneyTransaction.DtsFields.Transaction_Date).Date);
            Assert.Null(Value(Assets, free, Asset.DtsFields.Related_Money_Transaction));
        }
    }
}
