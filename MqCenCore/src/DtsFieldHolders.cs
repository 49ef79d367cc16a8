using CyneZo;

namespace MqCenCore
{
    public partial class Asset
    {
        public static class Defs
        {
            public const string AssetsTableName = "tblAssets";
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID", DataType.Number);
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "Name");
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(3, "SerialNumber");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(4, "AssetType", DataType.SingleChoice, "tblAssetTypes");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(5, "ExternalID");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(6, "ExternalID_Excel");
            public static readonly DeclaredDtsField ExternalID_VecDiscovery = new DeclaredDtsField(7, "ExternalID_VecDiscovery");
            /// <summary>
            /// The import that created the asset: the rule's source, its name and its ID.
            /// </summary>
            public static readonly DeclaredDtsField Source_Type = new DeclaredDtsField(8, "Source_Type", DataType.Number);
            public static readonly DeclaredDtsField Source_Name = new DeclaredDtsField(9, "Source_Name");
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(10, "IntegrationSource", DataType.Number);
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(11, "Last_Imported_Date", DataType.DateTime);
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(12, "Last_Imported_Time", DataType.DateTime);
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(13, "Organization", DataType.Number);
            /// <summary>
            /// The ID of the user the asset is allocated to.
            /// </summary>
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(14, "Allocated_To_Person", DataType.Number);
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(15, "Location", DataType.SingleChoice, VNLocationCollection.LOCATIONS_TABLE);
            public static readonly DeclaredDtsField School = new DeclaredDtsField(16, "School", DataType.SingleChoice, VNLocationCollection.LOCATIONS_TABLE);
            public static readonly DeclaredDtsField CartContainer = new DeclaredDtsField(17, "CartContainer", DataType.SingleChoice, VNLocationCollection.LOCATIONS_TABLE);
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(18, "Status", DataType.Number);
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(19, "AssetTag");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(20, "Model");
            /// <summary>
            /// Whether a device management service manages the asset (YesNo).
            /// </summary>
            public static readonly DeclaredDtsField Managed = new DeclaredDtsField(21, "Managed", DataType.Number);
            public static readonly DeclaredDtsField Primary_User = new DeclaredDtsField(22, "Primary_User");
            public static readonly DeclaredDtsField ActiveTimes = new DeclaredDtsField(23, "ActiveTimes", DataType.DateTime);
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(24, "ActivityLog");
            public static readonly DeclaredDtsField Assignee_Category = new DeclaredDtsField(25, "Assignee_Category");
            public static readonly DeclaredDtsField Bios_Firmware_Version = new DeclaredDtsField(26, "Bios_Firmware_Version");
            public static readonly DeclaredDtsField ComputerName = new DeclaredDtsField(27, "ComputerName");
            public static readonly DeclaredDtsField Domain_Name = new DeclaredDtsField(28, "Domain_Name");
            public static readonly DeclaredDtsField Is_Virtual = new DeclaredDtsField(29, "Is_Virtual", DataType.Number);
            public static readonly DeclaredDtsField LastActiveTime = new DeclaredDtsField(30, "LastActiveTime", DataType.DateTime);
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(31, "Manufacturer");
            public static readonly DeclaredDtsField NeedsAttention_NotSeenRecently = new DeclaredDtsField(32, "NeedsAttention_NotSeenRecently", DataType.Number);
            public static readonly DeclaredDtsField Notes = new DeclaredDtsField(34, "Notes");
            public static readonly DeclaredDtsField OSName = new DeclaredDtsField(35, "OSName");
            public static readonly DeclaredDtsField OSVersion = new DeclaredDtsField(36, "OSVersion");
            /// <summary>
            /// The device's organizational unit in Google, one of the OUs that the sync lists.
            /// </summary>
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(37, "Organizational_Unit", DataType.SingleChoice, "tblOrganizationalUnits");
            public static readonly DeclaredDtsField Source_Enrollment_Time = new DeclaredDtsField(38, "Source_Enrollment_Time", DataType.DateTime);
            public static readonly DeclaredDtsField Source_Timestamp = new DeclaredDtsField(39, "Source_Timestamp", DataType.DateTime);
            public static readonly DeclaredDtsField State = new DeclaredDtsField(40, "State", DataType.Number);
            /// <summary>
            /// The name or number of an Asset.Action to carry out on the device.
            /// </summary>
            public static readonly DeclaredDtsField ToDoActions = new DeclaredDtsField(41, "ToDoActions");
            public static readonly DeclaredDtsField Top_Console_User = new DeclaredDtsField(42, "Top_Console_User");
            /// <summary>
            /// When the record was last saved; the records keep it themselves.
            /// </summary>
            public static readonly DeclaredDtsField UpdatedDate = new DeclaredDtsField(43, RecordCollection.FLD_UPDATED_DATE, DataType.DateTime);
            /// <summary>
            /// Field 33 of the assets is the record's revision.
            /// </summary>
            public static readonly DeclaredDtsField Revision = new DeclaredDtsField(33, DtsRecord.FLD_REVISION, DataType.Number);
            /// <summary>
            /// Whether the asset is sample data, which can be removed (YesNo).
            /// </summary>
            public static readonly DeclaredDtsField Sample_Data = new DeclaredDtsField(70, "Sample_Data", DataType.Number);
            /// <summary>
            /// The web app's asset fields: when the asset was last seen and confirmed by its user,
            /// the full asset type, the token of the link that accepts it, whether an assignment
            /// limit may be passed, whether it is sent for repair, where it was last reported, what
            /// it is tracked as, and the assets it requires (IDs separated by ";").
            /// </summary>
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(53, "LastAudit", DataType.DateTime);
            public static readonly DeclaredDtsField AssetTypeFull = new DeclaredDtsField(54, "AssetTypeFull", DataType.SingleChoice, "tblAssetTypes");
            public static readonly DeclaredDtsField UIDAcceptAsset = new DeclaredDtsField(55, "UIDAcceptAsset");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(56, "User_Confirmation", DataType.DateTime);
            public static readonly DeclaredDtsField ActionOnAssignmentLimit = new DeclaredDtsField(57, "ActionOnAssignmentLimit", DataType.Number);
            public static readonly DeclaredDtsField Send_For_Repair = new DeclaredDtsField(58, "Send_For_Repair", DataType.Number);
            public static readonly DeclaredDtsField Location_Latitude = new DeclaredDtsField(59, "Location_Latitude", DataType.Decimal);
            public static readonly DeclaredDtsField Location_Longitude = new DeclaredDtsField(60, "Location_Longitude", DataType.Decimal);
            public static readonly DeclaredDtsField Track_As = new DeclaredDtsField(61, "Track_As", DataType.Number);
            public static readonly DeclaredDtsField Required_Assets = new DeclaredDtsField(62, "Required_Assets");
            /// <summary>
            /// What the asset cost, when it was bought, its warranty and its depreciation: an
            /// asset without its own cost gets its type's.
            /// </summary>
            public static readonly DeclaredDtsField Cost = new DeclaredDtsField(44, "Cost", DataType.Decimal);
            public static readonly DeclaredDtsField Purchase_Date = new DeclaredDtsField(45, "Purchase_Date", DataType.DateTime);
            public static readonly DeclaredDtsField Warranty_Months = new DeclaredDtsField(46, "Warranty_Months", DataType.Number);
            public static readonly DeclaredDtsField Warranty_Expiration = new DeclaredDtsField(47, "Warranty_Expiration", DataType.DateTime);
            public static readonly DeclaredDtsField Useful_Life_Years = new DeclaredDtsField(48, "Useful_Life_Years", DataType.Number);
            public static readonly DeclaredDtsField Current_Value = new DeclaredDtsField(49, "Current_Value", DataType.Decimal);
            /// <summary>
            /// The ID of the money transaction of the asset's cost.
            /// </summary>
            public static readonly DeclaredDtsField Related_Money_Transaction = new DeclaredDtsField(50, "Related_Money_Transaction", DataType.Number);
            /// <summary>
            /// On a customer record: the version of the customer's installation and the report of
            /// its logons.
            /// </summary>
            public static readonly DeclaredDtsField Version = new DeclaredDtsField(51, "Version");
            public static readonly DeclaredDtsField LogonsInformation = new DeclaredDtsField(52, "LogonsInformation");
        }
    }

    public partial class UserAccount
    {
        public static class Defs
        {
            public const string UsersTableName = "tblUser";
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID", DataType.Number);
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(2, "UserName");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(3, "State", DataType.Number);
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(4, "Last_Imported_Date", DataType.DateTime);
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(5, "ExternalID");
            public static readonly DeclaredDtsField ExternalID_PowerSchool = new DeclaredDtsField(6, "ExternalID_PowerSchool");
            public static readonly DeclaredDtsField Needs_Attention_Not_Seen_Recently = new DeclaredDtsField(7, "Needs_Attention_Not_Seen_Recently", DataType.Number);
            public static readonly DeclaredDtsField Authentication = new DeclaredDtsField(8, "Authentication", DataType.Number);
            public static readonly DeclaredDtsField Can_Log_In = new DeclaredDtsField(9, "Can_Log_In", DataType.Number);
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(10, "Category", DataType.SingleChoice, "tblUserCategories");
            public static readonly DeclaredDtsField Department = new DeclaredDtsField(11, "Department", DataType.SingleChoice, "tblDepartments");
            public static readonly DeclaredDtsField JobTitle = new DeclaredDtsField(12, "JobTitle", DataType.SingleChoice, "tblJobs");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(13, "Email_1");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(14, "ExternalID_Excel");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(15, "First_Name");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(16, "Last_Name");
            /// <summary>
            /// The names of the user's groups, separated by ";".
            /// </summary>
            public static readonly DeclaredDtsField Groups = new DeclaredDtsField(17, "Groups");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(18, "Last_Imported_Time", DataType.DateTime);
            /// <summary>
            /// The ID of the user's organization, itself an account of the users project.
            /// </summary>
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(19, "Organization", DataType.Number);
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(20, "Location", DataType.SingleChoice, VNLocationCollection.LOCATIONS_TABLE);
            /// <summary>
            /// The name of the student's homeroom teacher.
            /// </summary>
            public static readonly DeclaredDtsField Homeroom_Teacher = new DeclaredDtsField(21, "Homeroom_Teacher");
            /// <summary>
            /// The name of an account that is not a person's, such as an organization's.
            /// </summary>
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(22, "Name");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(23, "Organizational_Unit");
            /// <summary>
            /// An organization's figures: its members and its assets.
            /// </summary>
            public static readonly DeclaredDtsField KPI_Users = new DeclaredDtsField(24, "KPI_Users", DataType.Number);
            public static readonly DeclaredDtsField KPI_Assets = new DeclaredDtsField(25, "KPI_Assets", DataType.Number);
            /// <summary>
            /// Whether the account is sample data, which can be removed (YesNo).
            /// </summary>
            public static readonly DeclaredDtsField Sample_Data = new DeclaredDtsField(26, "Sample_Data", DataType.Number);
            /// <summary>
            /// The keys the web app finds a user by, and what it shows of one.
            /// </summary>
            public static readonly DeclaredDtsField Lunch_ID = new DeclaredDtsField(27, "Lunch_ID");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(28, "EmployeeID");
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(29, "Full_Name");
            public static readonly DeclaredDtsField Grade_Level = new DeclaredDtsField(30, "Grade_Level");
            public static readonly DeclaredDtsField DisplayPic = new DeclaredDtsField(31, "DisplayPic");
            public static readonly DeclaredDtsField NumberOfRepairs = new DeclaredDtsField(32, "NumberOfRepairs", DataType.Number);
        }
    }

    public class SWInstallation
    {
        public static class Defs
        {
            public const string SWInstallationsTableName = "tblSWInstallations";
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID", DataType.Number);
            public static readonly DeclaredDtsField Asset_Type = new DeclaredDtsField(2, "Asset_Type", DataType.Number);
            /// <summary>
            /// The software installed, and the device it is installed on: its name and the ID of
            /// its asset.
            /// </summary>
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(3, "Name");
            public static readonly DeclaredDtsField Version = new DeclaredDtsField(4, "Version");
            public static readonly DeclaredDtsField Publisher = new DeclaredDtsField(5, "Publisher");
            public static readonly DeclaredDtsField ComputerName = new DeclaredDtsField(6, "ComputerName");
            public static readonly DeclaredDtsField Asset = new DeclaredDtsField(7, "Asset", DataType.Number);
            /// <summary>
            /// The ID of the asset of type Asset_Type (a licence) allocated to the installation.
            /// </summary>
            public static readonly DeclaredDtsField Asset_Instance = new DeclaredDtsField(8, "Asset_Instance", DataType.Number);
        }
    }
}
