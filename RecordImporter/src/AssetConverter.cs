/*
 * Turns each source record into an asset, then either synchronizes a matching existing asset or
 * creates a new one, as the import rule allows. ImportOne builds the asset and lets the converter
 * fill its own data and the rule's mapped fields. It then adds common stamps, extra values and
 * rule defaults, and passes the asset to ImportAsset. ImportAsset looks for a match restricted to
 * the asset type and routes to UpdateAsset or CreateAsset; both bump the rule's counters and
 * append rows to the two in-memory logs. BeforeStartImport replaces the constructor's Parameters
 * with the import process's own, so records handled before it runs use the rule-derived Parameters
 * and no extra values.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using CyneZo;

namespace RecordImporter
{
    public partial class AssetConverter<S, U> : IExternalEntityConverter<S, AssetBase, U>
    {
        /// <summary>
        /// Source of the settings read by LoadUniqueFields and of the asset project used by
        /// BeforeStartImport.
        /// </summary>
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Import log that starts with a header line; CreateAsset appends one
        /// "newID,name,externalID" row for each asset it adds.
        /// </summary>
        private readonly StringBuilder _logAssetsImported;
        /// <summary>
        /// Sync log that starts with a header line; UpdateAsset appends one
        /// "recordID,name,externalID" row for each successful synchronization.
        /// </summary>
        private readonly StringBuilder _logAssetsSynced;
        /// <summary>
        /// Field IDs passed to FindExistingMatchingEntity: SerialNumber is always first, followed
        /// by at most one extra field taken from settings.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;

        /// <summary>
        /// Supplies the rule's name, ID, import source, mapped fields, defaults and logger, and
        /// holds the TotalAdded, TotalSynchronized and TotalErrors counters that this class
        /// increments.
        /// </summary>
        public ImportRule ImpRuleDefinition { get; set; }

        public virtual int PageSize { get; set; }

        /// <summary>
        /// Extra values that SetCommonData merges into every asset when both this collection and
        /// its List are non-null; BeforeStartImport sets it on the process's converter.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }

        /// <summary>
        /// Its ImportNewItemsAndSync decides whether updates happen (any mode but OnlyImportNew)
        /// and whether creations happen (any mode but OnlySync); OnlySaveFieldsIfEmptyInTheDB is
        /// passed to each update.
        /// </summary>
        public ImportProcessParameters Parameters { get; set; }

        /// <summary>
        /// The rule must be assigned before Parameters reads its ImportNewItemsAndSync, and
        /// _session before LoadUniqueFields reads settings through it; swapping these steps would
        /// hit a null reference.
        /// </summary>
        public AssetConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            ImpRuleDefinition = importRule;
            _session = session;
            Parameters = new ImportProcessParameters();
            Parameters.ImportNewItemsAndSync = (ImportRule.ImportNewItemsAndSyncEnum)ImpRuleDefinition.ImportNewItemsAndSync;
            _uniqueFieldIDs = LoadUniqueFields();
            // New assets, default values and mapped-field lookups are all built against this asset
            // project.
            _projectAssets = session.Projects.Get(VNProject.ProjTemplate.Asset);
            _logAssetsImported = new StringBuilder("Imported Assets:\n");
            _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
        }

        /// <summary>
        /// Builds the unique-field list once per converter. If the setting yields 0, a negative
        /// value or SerialNumber's own ID, the list holds only SerialNumber. Any other positive ID
        /// becomes a second entry, so the list never holds SerialNumber twice.
        /// </summary>
        private List<int> LoadUniqueFields()
        {
            List<int> uniqueFieldIDs = new List<int>();
            uniqueFieldIDs.Add(Asset.DtsFields.SerialNumber.ID);
            // The setting names one more field whose value an existing asset must share.
            int additionalFieldID = _session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.Import_AssetUniqueFieldID);
            if (additionalFieldID > 0 && additionalFieldID != Asset.DtsFields.SerialNumber.ID)
                uniqueFieldIDs.Add(additionalFieldID);
            return uniqueFieldIDs;
        }

        /// <summary>
        /// Synchronizes an incoming asset into the found record unless the mode is OnlyImportNew.
        /// Before the update it drops the source fields when Source_Type is 49, stamps notes, and
        /// removes an empty ExternalID entry so no empty external ID goes into the update. The
        /// message is logged once at Verbose at the end, even after an exception; the exception is
        /// logged separately and not rethrown.
        /// </summary>
        private void UpdateAsset(AssetBase assetToImport, DtsRecord assetToUpdate, Profiler profiler)
        {
            string message = "Synchronizing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.OnlyImportNew)
                {
                    PreventOverwritingTheMainSource(assetToImport);
                    SetUpdateNotes(assetToImport);
                    if (string.IsNullOrEmpty(assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID)))
                    {
                        assetToImport.AdditionalData.Remove(Asset.DtsFields.ExternalID);
                    }
                    profiler.Start("assetToUpdate.Update");
                    var updateParams = new UpdatableDtsRecord.UpdateParams
                    {
                        OnlySaveFieldsIfEmptyInTheDB = Parameters.OnlySaveFieldsIfEmptyInTheDB
                    };
                    // Update reports success as a bool. Its results message is appended to the log
                    // text in both outcomes, but only success counts toward TotalSynchronized.
                    if (assetToUpdate.Update(assetToImport.AdditionalData, updateParams, out UpdatableDtsRecord.UpdateResults updateResults))
                    {
                        profiler.Stop();
                        message += " => was synchronized (External ID:" + GetExternalID(assetToImport) + "). " + updateResults.Message;
                        ImpRuleDefinition.TotalSynchronized += 1;
                        // The row uses the existing record's ID, not an ID from the source.
                        _logAssetsSynced.Append(assetToUpdate.ID + "," + assetToImport.Name + "," + GetExternalID(assetToImport) + "\n");
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        message += " => Failed to synchronize (External ID:" + GetExternalID(assetToImport) + "). " + updateResults.Message;
                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Information);
                        // Failures are logged here at Information level, and the message is
                        // cleared so the closing Verbose log does not repeat it.
                        message = "";
                    }
                }
                else
                {
                    message += " => Skipping updating the asset because the rule does not allow updating items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Verbose);
        }

        /// <summary>
        /// Stamps the import source, rule name and rule ID as notes on at most six field values.
        /// The count reaches 6 on the sixth value, the check 6 &gt; 5 holds and the loop returns;
        /// with three values, all three get notes.
        /// </summary>
        private void SetUpdateNotes(AssetBase assetToImport)
        {
            int count = 0;
            string notes = "Imported from source: " + ImpRuleDefinition.ImportSource + "\nImport Rule:" + ImpRuleDefinition.Name + ", ID:" + ImpRuleDefinition.ID;
            foreach (FieldValue fieldValue in assetToImport.AdditionalData)
            {
                fieldValue.Notes = notes;
                count++;
                if (count > 5)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// When the incoming Source_Type value is 49, removes Source_Type, Source_Name and
        /// IntegrationSource from the data, so the update is not given these three fields.
        /// </summary>
        private void PreventOverwritingTheMainSource(AssetBase assetToImport)
        {
            if (assetToImport.AdditionalData.GetValueL(Asset.DtsFields.Source_Type) == 49)
            {
                assetToImport.AdditionalData.Remove(Asset.DtsFields.Source_Type);
                assetToImport.AdditionalData.Remove(Asset.DtsFields.Source_Name);
                assetToImport.AdditionalData.Remove(Asset.DtsFields.IntegrationSource);
            }
        }

        /// <summary>
        /// Creates a new asset unless the mode is OnlySync. It writes the rule's import source,
        /// name and ID into the three source fields that PreventOverwritingTheMainSource removes on
        /// later updates, then requires a positive AssetType. A positive ID from Create counts as
        /// added; a result of 0 or less, or a missing type, counts as an error logged at
        /// Information.
        /// </summary>
        private void CreateAsset(AssetBase assetToImport)
        {
            string message = "Importing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.OnlySync)
                {
                    AssetCreator assetCreator = new AssetCreator(_projectAssets);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, ImpRuleDefinition.ImportSource, "");
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, ImpRuleDefinition.Name, "");
                    assetToImport.AdditionalData.Add(Asset.DtsFields.IntegrationSource, ImpRuleDefinition.ID, "");
                    int assetType = assetToImport.AssetType;
                    if (assetType > 0)
                    {
                        MqEventLog.LogInformationDebug("Starting to assetCreator:" + assetToImport.Name);
                        int newAssetId = assetCreator.Create(assetType, assetToImport.AdditionalData, out UpdatableDtsRecord.UpdateResults createResults);
                        if (newAssetId > 0)
                        {
                            ImpRuleDefinition.TotalAdded += 1;
                            message += " => Added (External ID:" + GetExternalID(assetToImport) + ")";
                            // The row records the ExternalID property as it is, without the
                            // fallbacks that GetExternalID applies for the message.
                            _logAssetsImported.Append(newAssetId + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                        }
                        else
                        {
                            ImpRuleDefinition.TotalErrors++;
                            message += " => Failed to add (External ID:" + GetExternalID(assetToImport) + "). " + createResults.Message;
                            ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Information);
                            message = "";
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        message += " => Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID + " because there was no asset type specified";
                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Information);
                        message = "";
                    }
                }
                else
                {
                    message += " => Skipping adding " + assetToImport.SerialNumber + ".The import rule does not allow importing new items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Verbose);
        }

        /// <summary>
        /// Adds fields shared by every converter: import date and time, both from DateTime.Now, the
        /// rule's organization ID when it has one, the converter's extra values, and then the
        /// rule's default values. An exception is logged at Verbose and swallowed, so the asset
        /// keeps whatever was added before it.
        /// </summary>
        private void SetCommonData<T, T1>(AssetBase assetToImport, IExternalEntityConverter<T, AssetBase, T1> converter, ImportRule rule)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now, "");
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now, "");
                if (rule.Organization != null)
                {
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Organization, rule.Organization.ID, "");
                }
                if (converter.AdditionalFieldValues != null && converter.AdditionalFieldValues.List != null)
                {
                    assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
                }
                // Defaults are fetched from the rule on every call, once per asset, and added
                // after all other values.
                FieldValueCollection defaultValues = ImpRuleDefinition.GetDefaultValues(_projectAssets);
                assetToImport.AdditionalData.Add(defaultValues.List);
                ImpRuleDefinition.Logger.LogInformation("Preparing to import asset with external id: " + GetExternalID(assetToImport), MqEventLog.EventLogLevel.Verbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Verbose);
            }
        }

        /// <summary>
        /// Returns null only when the source is null. Otherwise it returns the built asset whether
        /// the save succeeded, failed or threw, because errors are logged and swallowed here and in
        /// the methods it calls.
        /// </summary>
        public AssetBase ImportOne(S assetSrc, ImportProcess<S, AssetBase, U> importProcess)
        {
            AssetBase asset = null;
            try
            {
                if (assetSrc != null)
                {
                    asset = new AssetBase(_projectAssets);
                    MqEventLog.LogInformationDebug("Starting to process");
                    SetConverterSpecificData(asset, assetSrc, importProcess, _projectAssets);
                    // Extra values come from importProcess.Converter, which need not be this
                    // instance.
                    SetCommonData(asset, importProcess.Converter, ImpRuleDefinition);
                    MqEventLog.LogInformationDebug("Finish setting data:" + asset.Name);
                    ImportAsset(asset, importProcess);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return asset;
        }

        private void ImportAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            try
            {
                if (assetToImport != null)
                {
                    // A missing or non-positive AssetType counts as an error and no lookup is
                    // made; FindAsset filters on that type.
                    if (assetToImport.AssetType > 0)
                    {
                        // A null result leads to creating a new asset; a lookup exception skips
                        // the asset.
                        DtsRecord existingAsset = FindAsset(assetToImport, importProcess);
                        if (existingAsset != null)
                        {
                            UpdateAsset(assetToImport, existingAsset, importProcess._profiler);
                        }
                        else
                        {
                            CreateAsset(assetToImport);
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        string message = " => Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + GetExternalID(assetToImport) + " because there is no valid Asset Type specified";
                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Asks the import process for an existing record, restricted by an equality condition on
        /// AssetType, so a record of another asset type never matches. Any exception is logged and
        /// rethrown to ImportAsset, which then skips the asset.
        /// </summary>
        private DtsRecord FindAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            string externalId = GetExternalID(assetToImport);
            int assetType = assetToImport.AssetType;
            DtsRecord foundAsset = null;
            try
            {
                MqEventLog.LogInformation("Looking for an existing asset with SID:" + externalId + " and Asset Type:" + assetType, MqEventLog.EventLogLevel.Information);
                SQLStatementBuilder condition = new SQLStatementBuilder();
                condition.AddEqualCondition(Asset.DtsFields.AssetType, assetType);
                importProcess._profiler.Start("FindExistingMatchingEntity");
                // Lookup uses the external ID together with the unique fields: SerialNumber and
                // the one the setting names.
                foundAsset = importProcess.FindExistingMatchingEntity(externalId, assetToImport.AdditionalData, _uniqueFieldIDs.ToArray(), condition);
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
            return foundAsset;
        }

        /// <summary>
        /// Picks the first non-empty value of the ExternalID property, the ExternalID_Excel field
        /// and the ExternalID_VecDiscovery field. For example, an empty ExternalID and an Excel
        /// value of A1 give A1. If all three are empty, the last lookup's result is returned, which
        /// may be null or empty.
        /// </summary>
        private string GetExternalID(AssetBase assetToImport)
        {
            string externalId = assetToImport.ExternalID;
            if (string.IsNullOrEmpty(externalId))
            {
                externalId = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_Excel);
            }
            if (string.IsNullOrEmpty(externalId))
            {
                externalId = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_VecDiscovery);
            }
            return externalId;
        }

        /// <summary>
        /// Lets the converter fill its own data first, then adds the rule's mapped fields. An
        /// exception in FillSpecificData, such as the NotSupportedException thrown by the base
        /// method here, is logged and skips the mapped fields.
        /// </summary>
        private static void SetConverterSpecificData<T, T1>(AssetBase targetObject, T sourceObj, ImportProcess<T, AssetBase, T1> importProcess, VNProject projectAssets)
        {
            try
            {
                importProcess.Converter.FillSpecificData(sourceObj, targetObject);
                SetConverterSpecificData_MappedFields(targetObject, sourceObj, importProcess, projectAssets);
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Copies each enabled mapped field that is valid for the asset project and exists in it. A
        /// value that is null or has empty text is skipped, and an exception is logged and stops
        /// the remaining mappings.
        /// </summary>
        private static void SetConverterSpecificData_MappedFields<T, T1>(AssetBase targetObject, T sourceObj, ImportProcess<T, AssetBase, T1> importProcess, VNProject projectAssets)
        {
            try
            {
                foreach (MappedField mappedField in importProcess.RuleDefinition.MappedFields)
                {
                    if (!mappedField.Disabled && mappedField.IsValidForSpecificImport(projectAssets))
                    {
                        var field = projectAssets.Fields.GetField(mappedField.FieldID);
                        if (field != null)
                        {
                            object value = ConvertPropertyToValue(mappedField, sourceObj);
                            // The text form serves both the empty check and the choice lookup
                            // below.
                            string valueText = MqCenUtils.IfNull(value);
                            if (value != null && valueText != "")
                            {
                                // For a choice field, a missing value is first written to the
                                // choice table when the mapping allows it; without that flag the
                                // value is still added to the asset.
                                if (!string.IsNullOrEmpty(field.ChoiceTable) && !field.ChoiceValues.ValueExists(valueText) && mappedField.CreateChoiceValIfMissing)
                                {
                                    field.ChoiceValues.AddChoiceToDB(valueText);
                                }
                                targetObject.AdditionalData.Add(field, value, "");
                                importProcess.RuleDefinition.Logger.LogInformation("Saving the additional field " + field.Caption + " from the mapped fields with the value:" + valueText, MqEventLog.EventLogLevel.Debug);
                            }
                        }
                    }
                }
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the source property named by the mapping and normalizes it. Null becomes an empty
        /// string, a DateTime becomes its short date text in the current culture, an integer stays
        /// an int, and a string type becomes its ToString text. An unknown type is logged and
        /// returned unchanged, and any exception yields an empty string, which the caller then
        /// skips.
        /// </summary>
        private static object ConvertPropertyToValue(MappedField mappedFld, object srcObject)
        {
            try
            {
                object value = ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);
                if (value == null)
                {
                    return string.Empty;
                }
                switch (ImportToDataTableConverter.GetValueType(value))
                {
                    case PropertyValueType.DateTimeType:
                        value = ((DateTime)value).ToShortDateString();
                        break;
                    case PropertyValueType.IntegerType:
                        value = (int)value;
                        break;
                    case PropertyValueType.StringType:
                        value = value.ToString();
                        break;
                    case PropertyValueType.Unknown:
                        MqEventLog.LogInformation(mappedFld.ExternalFieldName + " is of a type unknown.", MqEventLog.EventLogLevel.Error);
                        break;
                }
                return value;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a fresh extra-value collection holding only IntegrationSource set to the rule ID,
        /// installs it on the process's converter and adopts the process's Parameters; it always
        /// returns true.
        /// </summary>
        public virtual bool BeforeStartImport(ImportProcess<S, AssetBase, U> importProcess)
        {
            FieldValueCollection additionalValues = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.Asset));
            additionalValues.Add(Asset.DtsFields.IntegrationSource, importProcess.RuleDefinition.ID, "");
            importProcess.Converter.AdditionalFieldValues = additionalValues;
            Parameters = importProcess.Parameters;
            return true;
        }

        /// <summary>
        /// Derived converters must override this; the base throws NotSupportedException.
        /// </summary>
        public virtual bool FillSpecificData(S sourceObj, AssetBase targetObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts every source record.
        /// </summary>
        public virtual bool ValidateAdd(S sourceObj, ImportProcess<S, AssetBase, U> importProcess)
        {
            return true;
        }

        /// <summary>
        /// Points the import process at the ExternalID field.
        /// </summary>
        public virtual int GetExternalIDField()
        {
            return Asset.DtsFields.ExternalID.ID;
        }

        public virtual bool AfterPageImport(object param1, ref U param2)
        {
            return true;
        }

        /// <summary>
        /// Source records have no common ID here, while an asset's common ID is its serial number.
        /// </summary>
        public virtual string GetCommonID(S sourceEntity)
        {
            return "";
        }

        public string GetCommonID(AssetBase targetEntity)
        {
            return targetEntity.SerialNumber;
        }

        /// <summary>
        /// Paging must come from a derived converter; the base throws NotSupportedException.
        /// </summary>
        public virtual bool GetPageToImport(object param1, ref U param2, ref IList<S> nextPageToImport)
        {
            throw new NotSupportedException();
        }
    }
}
