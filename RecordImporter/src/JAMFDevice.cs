/*
 * Saves one JAMF mobile device as an asset, updating the asset that has its serial number or
 * creating a new one, and counts the outcome on the import rule.
 */
using System;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

public partial class JAMFDevice
{
    /// <summary>
    /// The assets project that Sync searches and saves into.
    /// </summary>
    private VNProject _assetProject;

    /// <summary>
    /// Updates the asset with the device's serial number, or adds one as a tablet. False for a
    /// device without a serial number or when the asset could not be saved.
    /// </summary>
    public bool Sync()
    {
        if (string.IsNullOrEmpty(serial_number)) return false;
        FieldValueCollection values = _assetProject.FieldValuesToSave();
        values.Add(Asset.DtsFields.SerialNumber, serial_number);
        values.Add(Asset.DtsFields.Name, string.IsNullOrEmpty(name) ? device_name : name);
        values.Add(Asset.DtsFields.ExternalID, udid);
        // For the model, the first non-null of model_display, modelDisplay and model is used, so
        // either JSON spelling fills it.
        values.Add(Asset.DtsFields.Model, model_display ?? modelDisplay ?? model);
        values.Add(Asset.DtsFields.Primary_User, username);
        values.Add(Asset.DtsFields.Managed, managed ? YesNo.Values.Yes : YesNo.Values.No);
        values.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
        // Date and time go to two fields, each read from the local clock.
        values.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);

        SQLStatementBuilder sql = new SQLStatementBuilder();
        sql.AddEqualCondition(Asset.DtsFields.SerialNumber, serial_number);
        int[] ids = _assetProject.Records.GetIDs(sql);
        bool saved;
        if (ids.Length > 0)
        {
            // When several assets share the serial number, only the first ID returned is updated.
            saved = _assetProject.Records.GetRecord(ids[0]).Update(values);
            if (saved) ImportRule.TotalSynchronized++;
        }
        else
        {
            // Only a new asset gets the rule's source type, name and ID.
            values.Add(Asset.DtsFields.Source_Type, ImportRule.ImportSource);
            values.Add(Asset.DtsFields.Source_Name, ImportRule.Name);
            values.Add(Asset.DtsFields.IntegrationSource, ImportRule.ID);
            saved = new AssetCreator(_assetProject).Create((int)Asset.AssetType.Device_Pad, values, out UpdatableDtsRecord.UpdateResults results) > 0;
            if (saved) ImportRule.TotalAdded++;
        }
        // A device with a serial number adds to exactly one of the rule's counters: synchronized,
        // added or errors.
        if (!saved) ImportRule.TotalErrors++;
        ImportRule.Logger.LogInformation("JAMF device " + serial_number + (saved ? " saved" : " could not be saved"), MqEventLog.EventLogLevel.Verbose);
        return saved;
    }
}
