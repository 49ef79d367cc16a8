using CyneZo;

namespace MqCenCore
{
    public class Asset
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
            /// <summary>
            /// Field 33 of the assets is the record's revision.
            /// </summary>
            public static readonly DeclaredDtsField Revision = new DeclaredDtsField(33, DtsRecord.FLD_REVISION, DataType.Number);
        }
    }

    public class UserAccount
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
        }
    }
}
