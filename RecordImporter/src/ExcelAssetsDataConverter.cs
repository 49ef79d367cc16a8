/*
 * Turns rows of a spreadsheet DataTable into asset objects through the AssetConverter hooks of the
 * import framework. BeforeStartImport disables the rule's mappings for asset type, name and
 * allocated person, and AfterPageImport turns type and name back on after a page. For each row,
 * FillSpecificData stores the external ID, name and mapped column values, then resolves asset
 * type, allocated person, name and location text into IDs. The asset project set in the
 * constructor and a DataConverter that caches resolved asset types are shared by every row the
 * instance converts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using MqCenCore;
using MqUtilsNET;
using CyneZo;


namespace RecordImporter
{
    public class ExcelAssetsDataConverter : AssetConverter<DataRow, List<DataRow>>
    {
        /// <summary>
        /// Caches asset type text already resolved, keyed by column name, for the life of this
        /// converter. Repeated values across rows and pages are then answered without another
        /// AssetTypeCollection lookup.
        /// </summary>
        private DataConverter _dataConverter;

        public ExcelAssetsDataConverter(MqCensusSessionCore session, ImportRule importRule) : base(session, importRule)
        {
            _dataConverter = new DataConverter();
            // The asset template project is the source of the field definitions, the session, the
            // user accounts and the locations used by the helpers below.
            _project = session.Projects.Get(VNProject.ProjTemplate.Assets);
        }

        /// <summary>
        /// Turns the type and name mappings back on after a page. Allocated person stays disabled
        /// as BeforeStartImport left it.
        /// </summary>
        public override bool AfterPageImport(object param1, ref List<DataRow> param2)
        {
            MappedField assetTypeField = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == Asset.DtsFields.AssetType.ID);
            if (assetTypeField != null)
                assetTypeField.Disabled = false;
            MappedField nameField = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == Asset.DtsFields.Name.ID);
            if (nameField != null)
                nameField.Disabled = false;
            //do not disable Allocated_To_Person, this info might be used later
            return false; 
        }      

        /// <summary>
        /// For each of the three fields, only the first matching mapped field is disabled. Always
        /// returns true.
        /// </summary>
        public override bool BeforeStartImport(ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            DisableMappedFields(Asset.DtsFields.AssetType);
            DisableMappedFields(Asset.DtsFields.Name);
            DisableMappedFields(Asset.DtsFields.Allocated_To_Person);
            return true;
        }

        /// <summary>
        /// Always returns true. A null row leaves the target untouched. An exception is logged and
        /// swallowed, so the target can be left partly filled.
        /// </summary>
        public override bool FillSpecificData(DataRow sourceObj, AssetBase targetObject)
        {
            bool rtnVal = true;

            try
            {
                if (sourceObj != null)
                {
                    MappedDataRow sourceAssetRow = new MappedDataRow(ImpRuleDefinition.MappedFields, sourceObj);

                    if (sourceAssetRow != null)
                    {
                        // The external ID is built from the rule's unique fields. It is stored
                        // under the field whose ID GetExternalIDField returns.
                        string externalID = sourceAssetRow.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                        ImpRuleDefinition.Logger.LogInformation("Importing the asset with External ID:" + externalID, MqEventLog.EventLogLevel.Details);
                        targetObject.AdditionalData.Add(Asset.DtsFields.ExternalID_Excel, externalID);
                        targetObject.Name = sourceAssetRow.Get(Asset.DtsFields.Name);
                        // If the mapped name is blank, the external ID is used instead. For
                        // example, a row with an empty name and a unique value of "A-17" becomes
                        // the asset "A-17".
                        if (string.IsNullOrEmpty(targetObject.Name))
                            targetObject.Name = sourceAssetRow.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                        // All mapped columns are loaded into additional data before the Set*
                        // helpers run. Those helpers then add the resolved IDs for type, person,
                        // name and locations.
                        targetObject.AdditionalData.Load(sourceAssetRow.VNDataRow, ImpRuleDefinition.MappedFields);
                    }
                    else 
                    {
                        MqEventLog.LogWarning("No sourceAssetRow"); 
                    }

                    SetAssetType(sourceObj, targetObject);
                    SetAllocatedPerson(sourceObj, targetObject);
                    // SetName must follow the block above, because it reads the "Name" column only
                    // when no name was set yet.
                    SetName(sourceObj, targetObject);
                    SetLocation(sourceObj, targetObject);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Standard);
            }

            return rtnVal;
        }

        public override string GetCommonID(DataRow sourceEntity)
        {
            // The serial number column is looked up by the field's GID, then its caption, then its
            // name, and the first non-empty value wins. If a sheet's header matches only the
            // caption, the second lookup supplies the value. If none match, the result is empty or
            // null.
            Field serialNumberField = _project.Fields.GetField(Asset.DtsFields.SerialNumber);
            string commonID = VNDataRow.Get(sourceEntity, serialNumberField.GID);

            if (string.IsNullOrEmpty(commonID)){
                commonID = VNDataRow.Get(sourceEntity, serialNumberField.Caption);
            }            
            
            if (string.IsNullOrEmpty(commonID)){
                commonID = VNDataRow.Get(sourceEntity, serialNumberField.Name);
            }

            MqEventLog.LogInformationDebug("GetCommonID returned:" + commonID);
            return commonID;
        }

        public override int GetExternalIDField()
        {
            // This is the field under which FillSpecificData stores the external ID.
            // SetAssetType's failure message reads it back.
            return Asset.DtsFields.ExternalID_Excel.ID;
        }

        public override bool GetPageToImport(object param1, ref List<DataRow> param2, ref IList<DataRow> nextPageToImport) 
        {
            bool rtnVal = false;

            try
            {
                // The whole list passed in becomes a single page. The result is true only when
                // that list is not null.
                nextPageToImport = param2;
                if (nextPageToImport != null)
                    rtnVal = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Standard);
            }

            return rtnVal;
        }

        public void LoadAdditionalMappings(DataTable records, VNProject projectAssets, ImportRule rule)
        {
            // A new ExcelDataConverter is made on each call, and the rule's mapped fields are
            // changed in place.
            ExcelDataConverter converter = new ExcelDataConverter();
            converter.LoadAdditionalMappings(records, projectAssets, rule);
        }

        public override bool ValidateAdd(DataRow objectToAdd, ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            // Every row is accepted. An unresolved asset type is only logged in SetAssetType and
            // does not reject the row.
            return true;
        }

        private void DisableMappedFields(DeclaredDtsField assetField)
        {
            try
            {
                var mappedFields = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == assetField.ID);

                if (mappedFields != null)
                {
                    // Only the first mapping for the field is disabled, so any duplicate mappings
                    // for the same field stay enabled.
                    MappedField mappedField = mappedFields.FirstOrDefault();
                    if (mappedField != null)
                    {
                        mappedField.Disabled = true;                        
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs only when the rule maps Allocated_To_Person and the row has that column. On every
        /// other path, AllocatedToPerson keeps its current value.
        /// </summary>
        private void SetAllocatedPerson(DataRow record, AssetBase targetObject)
        {
            MappedField allocPersonField = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
            if (allocPersonField != null && VNDataRow.ColumnExists(record, allocPersonField.ExternalFieldName))
            {
                MqEventLog.LogInformation(string.Format("ExcelAssetsDataConverter.ConvertAll Before convert, allocated to person value = {0}", MqCenUtils.IfNull(record[allocPersonField.ExternalFieldName])), MqEventLog.EventLogLevel.Details);
                string newValue = VNDataRow.Get(record, allocPersonField.ExternalFieldName);
                // Skips empty text and the None macro, whether it is given by name or by ID.
                if (newValue != "" && newValue != UserMacros.None.Name && newValue != UserMacros.None.ID.ToString())
                {
                    int assetAllocParsedVal = 0;
                    Int32.TryParse(newValue, out assetAllocParsedVal);

                    // Numeric text is used only if it parses to a positive Int32. Non-numeric
                    // text, such as a login name, is passed on unchanged. For example, "0" and
                    // "-3" are skipped, while "42" goes on to the lookup.
                    if (assetAllocParsedVal > 0 || !MqCenUtils.IsNumeric(newValue))
                    {
                        // The user is matched on any of its keys. If no user is found, a line goes
                        // to the rule's logger and the asset is not allocated.
                        UserAccount ua = _project.Session.UserAccounts.FirstWithAnyKey(newValue);
                        if (ua != null)
                        {
                            try
                            {
                                targetObject.AllocatedToPerson = ua.ID;
                            }
                            catch (Exception ex)
                            {
                                MqEventLog.LogError(ex);
                            }  
                        }
                        else
                        {
                            ImpRuleDefinition.Logger.LogInformation("No valid user was found when mapping from the source file data in " + allocPersonField.ExternalFieldName, MqEventLog.EventLogLevel.Details);
                        }
                    }
                }
                MqEventLog.LogInformation(string.Format("ExcelAssetsDataConverter.ConvertAll, After convert, allocated to person value = {0}", MqCenUtils.IfNull(record[allocPersonField.ExternalFieldName])), MqEventLog.EventLogLevel.Details);
            }
        }
        /// <summary>
        /// Resolves the mapped asset type text to an ID. The row itself is not changed, so the
        /// before and after log lines show the same raw value.
        /// </summary>
        private void SetAssetType(DataRow record, AssetBase targetObject)
        {
            MappedField assetTypeField = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == Asset.DtsFields.AssetType.ID).FirstOrDefault();

            if (assetTypeField != null && VNDataRow.ColumnExists(record, assetTypeField.ExternalFieldName))
            {
                MqEventLog.LogInformation(string.Format("ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = {0}", MqCenUtils.IfNull(record[assetTypeField.ExternalFieldName])), MqEventLog.EventLogLevel.Details);
                string newValue = VNDataRow.Get(record, assetTypeField.ExternalFieldName);
                if (!string.IsNullOrEmpty(newValue))
                {
                    string oldValue = newValue;
                    // When the cache has a match, LookupMatch puts the stored ID string into
                    // newValue. On a miss, the text is resolved through AssetTypeCollection and
                    // the resulting ID is cached. For example, if the first "Laptop" resolves to
                    // ID 7, later "Laptop" rows are given "7" from the cache. Text that does not
                    // resolve is not cached, so it is looked up again on each row.
                    if (_dataConverter.LookupMatch(assetTypeField.ExternalFieldName, oldValue, ref newValue) == false)
                    {
                        AssetType assetType = new AssetTypeCollection(_project).Get(newValue);

                        if (assetType != null)
                        {
                            targetObject.AssetType = assetType.ID;
                            _dataConverter.AddMatch(assetTypeField.ExternalFieldName, oldValue, assetType.ID.ToString());
                        }
                    }
                    else
                    {
                        targetObject.AssetType = MqCenUtils.IfNullL(newValue);
                    }
                }
                // A type of 0 or ChoiceTable.NOT_FOUND after resolution is treated as missing, and
                // a failure line is written to the import log. The asset itself is not rejected
                // here.
                if (targetObject.AssetType == 0 || targetObject.AssetType == ChoiceTable.NOT_FOUND)
                {
                    // The name and external ID in this message come from additional data that
                    // FillSpecificData has already filled.
                    string message = " => Failed to add asset [" + targetObject.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: "
                                        + targetObject.AdditionalData.GetValueS(GetExternalIDField()) + " because there was no valid Asset Type specified: " + newValue;
                    ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Standard);
                }

                MqEventLog.LogInformation(string.Format("ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = {0}", MqCenUtils.IfNull(record[assetTypeField.ExternalFieldName])), MqEventLog.EventLogLevel.Details);
            }
        }

        /// <summary>
        /// Resolves up to three location fields in turn. School is included only in the ED edition.
        /// An exception escaping here stops the fields that remain.
        /// </summary>
        private void SetLocation(DataRow record, AssetBase targetObject)
        {
            try
            {
                SetLocationField(record, targetObject, _project.Fields.GetField(Asset.DtsFields.Location));

                if (_project.Session.Edition.Edition == VIZOREdition.EditionEnum.ED)
                {
                    SetLocationField(record, targetObject, _project.Fields.GetField(Asset.DtsFields.School));
                }

                SetLocationField(record, targetObject, _project.Fields.GetField(Asset.DtsFields.CartContainer));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetLocationField(DataRow record, AssetBase targetObject, Field locFld)
        {
            try
            {
                if (record != null && locFld != null)
                {
                    // The mapping is found by the project field's ID. If there is none, a warning
                    // names the field by its Name, or by its ID when the name is blank.
                    MappedField locationField = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == locFld.ID);
                    if (locationField != null)
                    {
                        if (VNDataRow.ColumnExists(record, locationField.ExternalFieldName))
                        {
                            string locValue = VNDataRow.Get(record, locationField.ExternalFieldName);
                            MqEventLog.LogInformation(string.Format("ExcelAssetsDataConverter.ConvertAll Before convert, loc value = {0}", locValue), MqEventLog.EventLogLevel.Details);
                            // Only non-empty text is resolved. An empty cell leaves both the row
                            // and the additional data as they were.
                            if (locValue != "")
                            {
                                VNLocationCollection locs = _project.Session.Locations;

                                MqEventLog.LogInformation("Looking by name for " + locValue, MqEventLog.EventLogLevel.Details);
                                // The location is matched on any key first.
                                // FindMatchOrCreateInLevel is called only when that finds nothing,
                                // with the field as its level argument.
                                VNLocation foundLocation = locs.FirstWithAnyKey(locValue);

                                if (foundLocation == null)
                                {
                                    MqEventLog.LogInformation("Looking by alias for " + locValue, MqEventLog.EventLogLevel.Details);
                                    foundLocation = locs.FindMatchOrCreateInLevel(locValue, null, locFld, false);
                                }

                                if (foundLocation != null)
                                {
                                    // The resolved ID overwrites the text in the source row, so
                                    // later reads of this column see the ID. The ID is also added
                                    // to additional data under the location field.
                                    locValue = foundLocation.ID.ToString();
                                    record[locationField.ExternalFieldName] = locValue;
                                    targetObject.AdditionalData.Add(locFld, foundLocation.ID);
                                }

                                MqEventLog.LogInformation(string.Format("ExcelAssetsDataConverter.ConvertAll, After convert, loc value = {0}", MqCenUtils.IfNull(record[locationField.ExternalFieldName])), MqEventLog.EventLogLevel.Details);
                            }
                        }

                    }
                    else if (!string.IsNullOrWhiteSpace(locFld.Name))
                    {
                        MqEventLog.LogWarning("Couldnt find the MappedField:" + locFld.Name, MqEventLog.EventLogLevel.Details);
                    }
                    else
                    {
                        MqEventLog.LogWarning("Couldnt find MappedField:" + locFld.ID, MqEventLog.EventLogLevel.Details);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        private void SetName(DataRow sourceObj, AssetBase targetObject) 
        {
            try
            {
                if (string.IsNullOrEmpty(targetObject.Name))
                {
                    // Reading a column the table lacks throws. That exception is caught below, so
                    // Name stays empty and the Add after it is skipped.
                    targetObject.Name = sourceObj["Name"].ToString();
                }

                // The final name is also stored as Name additional data, even when it came from
                // the mapping.
                targetObject.AdditionalData.Add(Asset.DtsFields.Name, targetObject.Name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Standard);
            }
        }


        private void SetStatus(DataRow sourceObj, AssetBase targetObject) 
        {
            try
            {
                //see if status is defined
                if (VNDataRow.ColumnExists(sourceObj, Asset.DtsFields.Status.Name))
                {
                    // The match ignores case. Only "REPAIR" and "LOST" add a status, and it is
                    // stored under the status field's Name as the key. Any other value adds
                    // nothing.
                    switch (VNDataRow.Get(sourceObj, Asset.DtsFields.Status.Name).ToUpper())
                    {
                        case "REPAIR":
                            targetObject.AdditionalData.Add(Asset.DtsFields.Status.Name, Asset.StatusLifeCycle.Repair);
                            break;
                        case "LOST":
                            targetObject.AdditionalData.Add(Asset.DtsFields.Status.Name, Asset.StatusLifeCycle.Missing);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Standard);
            }
        }

    }
}
