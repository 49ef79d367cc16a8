using CyneZo;

using System.Collections.Generic;
using System.IO;

namespace MqCenCore
{
    public partial class Asset : AssetBase
    {
        /// <summary>
        /// The asset types that imports give devices; the choices of the AssetType field.
        /// </summary>
        public new enum AssetType
        {
            Device_Desktop = 1,
            Device_Pad = 2,
            Container = 3
        }

        /// <summary>
        /// The asset types the product itself creates assets of.
        /// </summary>
        public enum ConstantAssetID
        {
            ContainerResource = AssetType.Container
        }

        public enum TrackAs
        {
            Container = 1
        }

        public enum StatusLifeCycle
        {
            Repair = 1,
            Missing = 2,
            InStock = 3,
            Checked_In = InStock,
            Checked_Out = 4
        }

        /// <summary>
        /// Whether an asset of the current status may take the new one: an asset in stock (or
        /// new) is checked out or sent for repair; one checked out, missing or in repair is
        /// checked in; one not in repair is sent for repair.
        /// </summary>
        public static bool IsValidNewStatus(int newStatus, StatusLifeCycle current)
        {
            switch ((StatusLifeCycle)newStatus)
            {
                case StatusLifeCycle.Checked_In:
                    return current == StatusLifeCycle.Checked_Out || current == StatusLifeCycle.Missing || current == StatusLifeCycle.Repair;
                case StatusLifeCycle.Checked_Out:
                    return current == StatusLifeCycle.InStock || current == 0;
                case StatusLifeCycle.Repair:
                    return current != StatusLifeCycle.Repair;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The status that an asset's allocation gives it: sent for repair, checked out to a
        /// person, or in stock.
        /// </summary>
        internal static void SetStatusFromAllocation(FieldValueCollection values)
        {
            values.Add(DtsFields.Status, (int)(values.GetValueL(DtsFields.Send_For_Repair) == 1 ? StatusLifeCycle.Repair
                : values.GetValueL(DtsFields.Allocated_To_Person) > 0 ? StatusLifeCycle.Checked_Out : StatusLifeCycle.InStock));
        }

        /// <summary>
        /// The values of the Status field; a lost asset is missing.
        /// </summary>
        public enum AssetStatus
        {
            Lost = StatusLifeCycle.Missing
        }

        /// <summary>
        /// The values of the State field.
        /// </summary>
        public enum State
        {
            Active = 1
        }

        /// <summary>
        /// What can be done to a managed device: deprovisioning for a reason, disabling and
        /// enabling, and remote commands.
        /// </summary>
        public enum Action
        {
            REPLACE_DIFFERENT_MODEL = 1,
            RETIRE_DEVICE = 2,
            REPLACE_SAME_MODEL = 3,
            UPGRADE_TRANSFER = 4,
            DISABLE_DEVICE = 5,
            Disable = DISABLE_DEVICE,
            ENABLE_DEVICE = 6,
            CMD_START_DEVICE_POWERWASH = 7,
            CMD_START_DEVICE_WIPE_USERS = 8,
            CMD_REBOOT_DEVICE = 9
        }

        public Asset(DtsRecord record) : base(record?.Project)
        {
            DtsRecAsset = record;
            ID = record?.ID ?? 0;
        }

        public Asset(VNProject project, int id) : this(project.Records.GetRecord(id))
        {
        }

        /// <summary>
        /// Null when the asset does not exist.
        /// </summary>
        public DtsRecord DtsRecAsset { get; }

        private string _externalID;

        /// <summary>
        /// The record's ExternalID, unless another is given for the asset here (it is not saved).
        /// </summary>
        public new string ExternalID
        {
            get => _externalID ?? DtsRecAsset?.GetFieldValueS(DtsFields.ExternalID) ?? "";
            set => _externalID = value;
        }

        public new string SerialNumber => DtsRecAsset?.GetFieldValueS(DtsFields.SerialNumber) ?? "";
    }

    /// <summary>
    /// An asset to create or to update one with: its properties are values of its data.
    /// </summary>
    public class AssetBase
    {
        public AssetBase(VNProject project)
        {
            AdditionalData = new FieldValueCollection(project);
        }

        /// <summary>
        /// An asset with the values of the listed fields of a record.
        /// </summary>
        public AssetBase(DtsRecord record, params DeclaredDtsField[] fields) : this(record.Project)
        {
            ID = record.ID;
            foreach (DeclaredDtsField field in fields)
            {
                if (record.GetFieldValue(field) != null) AdditionalData.Add(field, record.GetFieldValue(field));
            }
        }

        public FieldValueCollection AdditionalData { get; }

        /// <summary>
        /// The asset's record ID; 0 for an asset that is not saved.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The users seen on the device, most recent first.
        /// </summary>
        public List<string> RecentUsers { get; } = new List<string>();

        public string Name { get => AdditionalData.GetValueS(Asset.DtsFields.Name); set => AdditionalData.Add(Asset.DtsFields.Name, value); }
        public string SerialNumber { get => AdditionalData.GetValueS(Asset.DtsFields.SerialNumber); set => AdditionalData.Add(Asset.DtsFields.SerialNumber, value); }
        public string ExternalID { get => AdditionalData.GetValueS(Asset.DtsFields.ExternalID); set => AdditionalData.Add(Asset.DtsFields.ExternalID, value); }
        public string AssetTag { get => AdditionalData.GetValueS(Asset.DtsFields.AssetTag); set => AdditionalData.Add(Asset.DtsFields.AssetTag, value); }
        /// <summary>
        /// The ID of the asset's type; 0 when it has none.
        /// </summary>
        public int AssetType { get => AdditionalData.GetValueL(Asset.DtsFields.AssetType); set => AdditionalData.Add(Asset.DtsFields.AssetType, value); }
        public string Notes { get => AdditionalData.GetValueS(Asset.DtsFields.Notes); set => AdditionalData.Add(Asset.DtsFields.Notes, value); }
        public string PrimaryUser { get => AdditionalData.GetValueS(Asset.DtsFields.Primary_User); set => AdditionalData.Add(Asset.DtsFields.Primary_User, value); }
        public string ToDoActions { get => AdditionalData.GetValueS(Asset.DtsFields.ToDoActions); set => AdditionalData.Add(Asset.DtsFields.ToDoActions, value); }
        public int AllocatedToPerson { get => AdditionalData.GetValueL(Asset.DtsFields.Allocated_To_Person); set => AdditionalData.Add(Asset.DtsFields.Allocated_To_Person, value); }
    }

    /// <summary>
    /// Adds assets to the assets project.
    /// </summary>
    public class AssetCreator
    {
        private readonly VNProject _project;

        public AssetCreator(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The new asset's ID, or 0 when it could not be saved.
        /// </summary>
        public int Create(int assetType, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults results)
        {
            values.Add(Asset.DtsFields.AssetType, assetType);
            // A new asset given no status takes the one its allocation gives it.
            if (values.Get(Asset.DtsFields.Status) == null) Asset.SetStatusFromAllocation(values);
            int id = _project.Records.Create(values);
            results = new UpdatableDtsRecord.UpdateResults { Message = id > 0 ? "" : "The asset could not be saved" };
            return id;
        }
    }

    /// <summary>
    /// A choice of the assets' AssetType field.
    /// </summary>
    public class AssetType
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class AssetTypeCollection
    {
        private readonly VNProject _project;

        public AssetTypeCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The type with that name or alias; null when there is none.
        /// </summary>
        public AssetType Get(string name)
        {
            ChoiceTable choices = _project.Fields.GetField(Asset.DtsFields.AssetType).ChoiceValues;
            int id = choices.FindID(name);
            return id == ChoiceTable.NOT_FOUND ? null : new AssetType { ID = id, Name = choices.GetName(id) };
        }
    }

    /// <summary>
    /// The edition of the product. No licence is installed here, so it is none of the paid ones.
    /// </summary>
    public class VIZOREdition
    {
        public enum EditionEnum
        {
            Undefined = 0,
            EconomyUsers = 1,
            ED = 2
        }

        public EditionEnum Edition { get; } = EditionEnum.Undefined;

        /// <summary>
        /// The plug-ins of the licence: none.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<VNPlugin> Options { get; } = new List<VNPlugin>().AsReadOnly();
    }

    public enum VNPlugin
    {
        HardwareAssets = 1,
        SoftwareAssets = 2
    }

    public enum AttachmentSource
    {
        File = 1
    }

    /// <summary>
    /// A file of a record's attachment field.
    /// </summary>
    public class VNAttachment
    {
        private readonly VNProject _project;

        public VNAttachment(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The record that the file is attached to.
        /// </summary>
        public int ID { get; set; }
        public string Name { get; set; }
        public AttachmentSource Source { get; set; }

        /// <summary>
        /// The folder of the record's files of the field.
        /// </summary>
        public string BasePath(string fieldGID) => Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), "Attachments", _project.ID.ToString(), fieldGID, ID.ToString());
    }

    public class VNAttachmentCollection : System.Collections.Generic.List<VNAttachment>
    {
        public VNAttachmentCollection(VNProject project)
        {
        }
    }
}
