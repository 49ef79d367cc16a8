using MqCenCore;
using MqUtilsNET;

using System.Collections.Generic;

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>
    /// A value to find a record by, in the field with that GID.
    /// </summary>
    public class DTSValueToMatch
    {
        public string value { get; set; }
        public string fieldGID { get; set; }
    }

    /// <summary>
    /// A choice of a project's field, by ID or by name.
    /// </summary>
    public class ChoiceInfoRequest
    {
        public int ProjID { get; set; }
        public int FieldID { get; set; }
        public int ChoiceID { get; set; }
        public string ChoiceName { get; set; }
    }

    /// <summary>
    /// A record to find: the key, the fields to look for it in (in a view, with an extra
    /// condition), and the layout of the fields to answer with.
    /// </summary>
    public class FindDtsRecordRequest
    {
        public int ViewID { get; set; }
        public int[] SearchInFields { get; set; }
        public string MatchKey { get; set; }
        public string AdditionalWhere { get; set; }
        public int LayoutID { get; set; }
        public bool GetChoiceFieldValueAsID { get; set; }
    }

    public class DTSRecordsRequest
    {
        public string ProjectID { get; set; }
        public List<FieldValue> FieldValues { get; set; } = new List<FieldValue>();
        public List<int> RecordIDs { get; set; } = new List<int>();
    }

    public class DtsRecordAdd
    {
        public List<FieldValue> FieldValues { get; set; } = new List<FieldValue>();
    }

    /// <summary>
    /// Assets to add: the values they share, and one line per asset of the values of the unique
    /// fields, in their order, separated by tabs or commas.
    /// </summary>
    public class AddAssetItems
    {
        public List<FieldValue> CommonFieldVals { get; set; } = new List<FieldValue>();
        public int[] UniqueFields { get; set; }
        public string UniqueFieldVals { get; set; } = "";
    }

    public class DtsRecordBatchRequest
    {
        public string Project { get; set; }
        public string UserID { get; set; }
        public int[] RecordIDs { get; set; }
    }

    public class GetListRequest
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int SortID { get; set; }
        public int FieldTemplate { get; set; }

        public override string ToString() => VNString.JSON_Serialize(this);
    }

    public class DTSRecordRequest
    {
        public int RecordID { get; set; }
        public List<int> FieldsToGet { get; set; } = new List<int>();
    }

    /// <summary>
    /// Assets given by serial number or tag, and what to do with them: the new status
    /// (CheckOption), whether to apply it, whether an assignment limit may be passed, and to whom
    /// they are allocated.
    /// </summary>
    public class DTSAssetsRequest
    {
        public int CheckOption { get; set; }
        public string Project { get; set; }
        public string UserID { get; set; }
        public List<string> Values { get; set; } = new List<string>();
        public int DoApply { get; set; }
        public int AllowAssign { get; set; }
        public int ViewID { get; set; }
        public int AllocatedTo { get; set; }
    }

    public class DeviceMonitorRequest
    {
        public string Device { get; set; }
        public string User { get; set; }
        public decimal LocationLatitude { get; set; }
        public decimal LocationLongitude { get; set; }
    }

    public class GetDataRequest
    {
        public int ProjID { get; set; }
        public string Srch { get; set; }
        public int[] SrchFlds { get; set; }
        public int ViewID { get; set; }
    }

    public class ExcelValidatorRequest
    {
        public string ExcelFile { get; set; }
    }

    /// <summary>
    /// Assets to move to a Google organizational unit.
    /// </summary>
    public class RequestSetDevicesOU
    {
        public int[] AssetIDs { get; set; }
        public string OU { get; set; }
    }

    /// <summary>
    /// A file of the server (Source) to copy into a Drive folder (Target) with an integration's
    /// credentials (TargetSystem, its ID).
    /// </summary>
    public class FileOperation
    {
        public int TargetSystem { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
    }
}

namespace MqCenCore.WebRequestEntity
{
    public class AssetRequest
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
    }
}
