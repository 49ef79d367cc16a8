/*
 * Calls ServiceCore controller actions through a running WebApp and checks both the HTTP replies
 * and the stored records. The constructor creates two organizations, a user in the first one, a
 * desktop asset in the first organization, and a tablet with coordinates in the second. As a
 * result, replies that depend on permissions show the tablet as not accessible. Each test signs in
 * once and appends the VNToken query parameter to its URLs. Nested record JSON comes back escaped
 * inside the outer string, which is why the expected texts contain \".
 */
using CyneZo;
using MqCenCore;

using System;
using System.Linq;
using System.Net;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The ServiceCore actions over HTTP on the running web app, for ann of organization North,
    /// on a few users and assets.
    /// </summary>
    public class ServiceCoreTests : InstallationTest
    {
        /// <summary>
        /// Ids of the records made in the constructor. xUnit builds a new instance per fact, so
        /// each fact gets its own set.
        /// </summary>
        private readonly int _north, _south, _ann, _laptop, _tablet;

        public ServiceCoreTests()
        {
            _north = Create(Users, (UserAccount.DtsFields.Name, "North"), (UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization));
            _south = Create(Users, (UserAccount.DtsFields.Name, "South"), (UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization));
            _ann = Create(Users, (UserAccount.DtsFields.UserName, "ann"), (UserAccount.DtsFields.Email_1, "ann@north.edu"), (UserAccount.DtsFields.Organization, _north));
            _laptop = Create(Assets, (Asset.DtsFields.Name, "Laptop"), (Asset.DtsFields.SerialNumber, "SN-1"), (Asset.DtsFields.AssetTag, "T-1"),
                (Asset.DtsFields.AssetType, (int)Asset.AssetType.Device_Desktop), (Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.InStock), (Asset.DtsFields.Organization, _north));
            _tablet = Create(Assets, (Asset.DtsFields.Name, "Tablet"), (Asset.DtsFields.SerialNumber, "SN-2"), (Asset.DtsFields.Organization, _south),
                (Asset.DtsFields.Location_Latitude, 40.0m), (Asset.DtsFields.Location_Longitude, -75.0m));
        }

        /// <summary>
        /// Serialises as an object with ID and Value, the shape of one field value entry in the
        /// request bodies.
        /// </summary>
        private static object Value(DeclaredDtsField field, object value) => new { field.ID, Value = value };

        /// <summary>
        /// A person may have one asset of the type.
        /// </summary>
        private void LimitAssetType(Asset.AssetType type) => _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteNonQuery(
            "UPDATE " + Asset.DtsFields.AssetType.ChoiceTable + " SET " + AssetAllocator.FLD_ALLOCATION_LIMIT + " = 1 WHERE nID = " + (int)type);

        [Fact]
        public void RecordsAreUpdatedWithAndWithoutAChangeCheckAddedFromLinesDeletedAndConfirmed()
        {
            using (WebApp web = new WebApp())
            {
                // Every call below carries this token in its query string.
                string t = "?VNToken=" + WebControllerTests.SignIn(web);
                var rename = new { ProjectID = "Resources", FieldValues = new[] { Value(Asset.DtsFields.Name, "Laptop 2") }, RecordIDs = new[] { _laptop } };
                // Sending the same rename twice: the second call finds nothing to change and
                // reports that for the record.
                Assert.Contains("\"Result\":true", web.PostJson("ServiceCore/UpdateFields" + t, rename));
                Assert.Contains("No field of record " + _laptop + " was changed", web.PostJson("ServiceCore/UpdateFields" + t, rename));
                // One request updates both listed records, including the tablet of the other
                // organization.
                Assert.Contains("\"Result\":true", web.PostJson("ServiceCore/UpdateFields" + t, new { ProjectID = "Resources", FieldValues = new[] { Value(Asset.DtsFields.Model, "X1") }, RecordIDs = new[] { _laptop, _tablet } }));
                Assert.Equal("X1", Assets.Records.GetRecord(_tablet).GetFieldValueS(Asset.DtsFields.Model));

                // Add answers with the new record's id as plain text; the asset type is given here
                // by its number.
                int allocated = int.Parse(web.PostJson("ServiceCore/Add" + t + "&project=Resources", new { FieldValues = new[] { Value(Asset.DtsFields.AssetType, 2), Value(Asset.DtsFields.Allocated_To_Person, _ann), Value(Asset.DtsFields.Name, "Pad") } }));
                Assert.Equal(_ann, Assets.Records.GetRecord(allocated).GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
                // Without an asset type nothing is added, and the reply is "0".
                Assert.Equal("0", web.PostJson("ServiceCore/Add" + t + "&project=Resources", new { FieldValues = new[] { Value(Asset.DtsFields.Name, "No type") } }));
                LimitAssetType(Asset.AssetType.Device_Pad);
                // After the limit is set to one pad per person, a second pad for the same user is
                // refused with "0", because the earlier Add already allocated one. This time the
                // type is given by name.
                Assert.Equal("0", web.PostJson("ServiceCore/Add" + t + "&project=Resources", new { FieldValues = new[] { Value(Asset.DtsFields.AssetType, "Device_Pad"), Value(Asset.DtsFields.Allocated_To_Person, _ann) } }));

                // UniqueFieldVals holds one CSV line per asset, with columns in the order of
                // UniqueFields. CommonFieldVals are applied to every asset added.
                string added = web.PostJson("ServiceCore/AddMultiple" + t + "&project=Resources", new { CommonFieldVals = new[] { Value(Asset.DtsFields.Model, "M2") },
                    UniqueFields = new[] { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTypeFull.ID }, UniqueFieldVals = "SN-3,Device_Pad\nSN-4,Toaster\n" });
                // The line with an unknown type is reported with its error and its text in
                // FailedVals; the other line is added with model M2.
                Assert.Contains("\"ErrorMsg\":\"No Asset Type found.\",\"FailedVals\":\"SN-4,Toaster\"", added);
                Assert.Equal("M2", Find(Assets, Asset.DtsFields.SerialNumber, "SN-3").GetFieldValueS(Asset.DtsFields.Model));

                Assert.Contains("\"Result\":true", web.PostJson("ServiceCore/UserConfirmation" + t, new { Project = "Resources", UserID = "ann", RecordIDs = new[] { _laptop } }));
                // UserConfirmation stamps the confirmation date on the record.
                Assert.NotEqual(DateTime.MinValue, Assets.Records.GetRecord(_laptop).GetFieldValueD(Asset.DtsFields.User_Confirmation));
                Assert.Contains("\"Result\":true", web.PostJson("ServiceCore/DeleteBatch" + t, new { Project = "Resources", UserID = "ann", RecordIDs = new[] { allocated } }));
                Assert.Null(Assets.Records.GetRecord(allocated));
                // Each unknown id adds one "could not be deleted" message. Splitting the reply on
                // that phrase gives one more piece than there are matches: for two ids, 3 - 1 = 2.
                Assert.Equal(2, web.PostJson("ServiceCore/DeleteBatch" + t, new { Project = "Resources", UserID = "ann", RecordIDs = new[] { 998, 999 } }).Split(new[] { "could not be deleted" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void ARecordIsFoundByEachKeyInTurnUnlessItIsNotAccessible()
        {
            using (WebApp web = new WebApp())
            {
                string t = "?VNToken=" + WebControllerTests.SignIn(web);
                // The match key is tried as id, serial number and asset tag in turn, and each
                // finds the same laptop.
                foreach (string key in new[] { _laptop.ToString(), "SN-1", "T-1" })
                    Assert.Contains("\\\"SerialNumber\\\":\\\"SN-1\\\"", web.PostJson("ServiceCore/FindFirst" + t + "&project=Resources", new { MatchKey = key }));
                // FindFirstUserInput reports the asset type by its choice name instead of its
                // number.
                Assert.Contains("\\\"AssetType\\\":\\\"Device_Desktop\\\"", web.Get("ServiceCore/FindFirstUserInput" + t + "&project=Resources&matchKey=T-1"));
                // The tablet belongs to the other organization, so it is found but reported as not
                // accessible.
                Assert.Contains("MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS", web.Get("ServiceCore/Get/" + _tablet + t + "&project=Resources"));
                // Users are found by their e-mail as well.
                Assert.Contains("\\\"UserName\\\":\\\"ann\\\"", web.PostJson("ServiceCore/FindFirst" + t + "&project=Users", new { MatchKey = "ann@north.edu" }));
                // GetID searches only the listed fields and returns the id in Data.
                Assert.Contains("\"Data\":" + _laptop, web.PostJson("ServiceCore/GetID" + t + "&project=Resources", new { SearchInFields = new[] { Asset.DtsFields.AssetTag.ID }, MatchKey = "T-1" }));
                // GetFieldValues keys its result by field ID.
                Assert.Contains("\\\"" + Asset.DtsFields.SerialNumber.ID + "\\\":\\\"SN-1\\\"", web.PostJson("ServiceCore/GetFieldValues/" + _laptop + t + "&project=Resources", new { FieldsToGet = new[] { Asset.DtsFields.SerialNumber.ID } }));

                // Sent with only the token, this list query is refused with 401; the Get below
                // passes an extra argument and gets the list.
                Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "ServiceCore/GetList" + t + "&project=Resources&QueryID=" + Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE).Status);
                // This query's list includes the tablet of the other organization as well.
                Assert.Equal("[{\"nID\":" + _laptop + "},{\"nID\":" + _tablet + "}]", web.Get("ServiceCore/GetList" + t + "&project=Resources&QueryID=" + Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE, "ann"));
                // The tablet at 40.0, -75.0 is about 1.4 km from the search point: 0.01° of
                // latitude is about 1.11 km, and 0.01° of longitude at 40° is about 0.85 km. That
                // lies within the 5 km radius. The search also stamps LastAudit on the records it
                // finds.
                Assert.Contains("\"IdCollection\":[" + _tablet + "]", web.PostJson("Resources/FindRecordsByLocation" + t, new { ProjectName = "Resources", Latitude = 40.01m, Longitude = -75.01m, DistanceKm = 5 }));
                Assert.NotEqual(DateTime.MinValue, Assets.Records.GetRecord(_tablet).GetFieldValueD(Asset.DtsFields.LastAudit));
            }
        }

        [Fact]
        public void AnAssetIsCheckedOutThenInAndOnlyAsItsStatusAllows()
        {
            using (WebApp web = new WebApp())
            {
                string t = "?VNToken=" + WebControllerTests.SignIn(web);
                int allowAssign = 0;
                // Posts one CIOMultiple with the target status as CheckOption. allowAssign is
                // captured by the lambda, so changing it affects the next call.
                Func<int, string, string> check = (option, serial) => web.PostJson("ServiceCore/CIOMultiple" + t,
                    new { CheckOption = option, Project = "Resources", UserID = "ann", Values = new[] { serial }, DoApply = 1, AllocatedTo = _ann, AllowAssign = allowAssign });
                // The user already holds one desktop, and the limit is then set to one per person,
                // so checking out the laptop, also a desktop, is refused while AllowAssign is 0.
                Create(Assets, (Asset.DtsFields.SerialNumber, "SN-5"), (Asset.DtsFields.AssetType, (int)Asset.AssetType.Device_Desktop), (Asset.DtsFields.Allocated_To_Person, _ann));
                LimitAssetType(Asset.AssetType.Device_Desktop);
                Assert.Contains("ERR:The person already has 1 assets of type Device_Desktop", check((int)Asset.StatusLifeCycle.Checked_Out, "SN-1"));
                allowAssign = 1;

                // With AllowAssign 1 the checkout goes through despite the limit.
                Assert.Contains("CIO_CHECKED:SN-1", check((int)Asset.StatusLifeCycle.Checked_Out, "SN-1"));
                Assert.Equal((int)Asset.StatusLifeCycle.Checked_Out, Assets.Records.GetRecord(_laptop).GetFieldValueL(Asset.DtsFields.Status));
                // Checking out an asset that is already checked out is refused.
                Assert.Contains("ERR_ABLE:SN-1", check((int)Asset.StatusLifeCycle.Checked_Out, "SN-1"));
                Assert.Contains("CIO_CHECKED:SN-1", check((int)Asset.StatusLifeCycle.Checked_In, "SN-1"));
                // Check-in clears Allocated_To_Person.
                Assert.Equal(0, Assets.Records.GetRecord(_laptop).GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
                // A second check-in of the same asset names no serial in its reply.
                Assert.DoesNotContain("SN-1", check((int)Asset.StatusLifeCycle.Checked_In, "SN-1"));
                // An unknown serial is reported as not existing.
                Assert.Contains("ERR_EXISTS:SN-9", check((int)Asset.StatusLifeCycle.Repair, "SN-9"));

                Assert.Contains("\"Result\":true", web.PostJson("ServiceCore/AddListToContainer" + t, new { CheckOption = 5, Values = new[] { "SN-1", "T-9" } }));
                Assert.Equal("5", Assets.Records.GetRecord(_laptop).GetFieldValueS(Asset.DtsFields.ToDoActions));

                Assets.Records.GetRecord(_laptop).UpdateField(Asset.DtsFields.UIDAcceptAsset, "accept-1");
                // The accept UID works once: the first request redirects to /Good, and the repeat
                // goes to the error page.
                Assert.Equal("/Good", web.Send("GET", "ServiceCore/AcceptAsset" + t + "&RequestComplete=accept-1").Location);
                Assert.Equal("/connect/Error.html", web.Send("GET", "ServiceCore/AcceptAsset" + t + "&RequestComplete=accept-1").Location);
            }
        }

        [Fact]
        public void ADeviceMovedMoreThan5KmIsRelocatedAndItsDetailsFillItsViewsTemplate()
        {
            // Adds a web view named Details for the Assets project, whose template has [Name] and
            // [SerialNumber] placeholders. GetData later asks for ViewID 1.
            _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteNonQuery("INSERT INTO " + WebViewGenerator.WEB_VIEWS_TABLE + " (nProjectID, tName, tFields, tTriggerValue) VALUES ("
                + Assets.ID + ", 'Details', '2;3', '<a n=\"[Name]\" s=\"[SerialNumber]\"/>')");
            using (WebApp web = new WebApp())
            {
                string t = "?VNToken=" + WebControllerTests.SignIn(web);
                // A move of about 1.4 km, under 5 km, keeps the stored latitude at 40.0 but
                // records the reporting user as Primary_User.
                Assert.Contains("\"Result\":true", web.PostJson("ServiceCore/DeviceMonitor", new { Device = "SN-2", User = "ann", LocationLatitude = 40.01m, LocationLongitude = -75.01m }));
                Assert.Equal(40.0m, Assets.Records.GetRecord(_tablet).GetFieldValueC(Asset.DtsFields.Location_Latitude));
                Assert.Equal("ann", Assets.Records.GetRecord(_tablet).GetFieldValueS(Asset.DtsFields.Primary_User));
                // A move of one degree of latitude, about 111 km, replaces the stored latitude
                // with 41.0; no user name is sent this time.
                web.PostJson("ServiceCore/DeviceMonitor", new { Device = "SN-2", LocationLatitude = 41.0m, LocationLongitude = -75.0m });
                Assert.Equal(41.0m, Assets.Records.GetRecord(_tablet).GetFieldValueC(Asset.DtsFields.Location_Latitude));
                Assert.Contains("does not exist", web.PostJson("ServiceCore/DeviceMonitor", new { Device = "SN-9" }));

                // The template is filled from the found tablet, and the quotes of its attributes
                // come back escaped as \" inside the JSON string, with numRecsFound 1.
                Assert.Equal("{\"id\":" + _tablet + ",\"xml\":\"<a n=&quot;Tablet&quot; s=&quot;SN-2&quot;/>\",\"numRecsFound\":1}".Replace("&quot;", "\\\""),
                    web.PostJson("ServiceCore/GetData" + t, new { ProjID = Assets.ID, Srch = "SN-2", SrchFlds = new[] { Asset.DtsFields.SerialNumber.ID }, ViewID = 1 }));
                // The validator answers with a result line followed by the file name it was given.
                Assert.Equal("Test Result,a.xlsx", web.PostJson("ServiceCore/ExcelValidator", new { ExcelFile = "a.xlsx" }));
            }
        }
    }
}
