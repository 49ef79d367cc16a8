/*
 * Turns either a CSV file or a list of objects into an ADO recordset and writes it as ADO XML to
 * the folder and file named in the conversion parameters. For objects, ObjectsToRecordset builds a
 * disconnected in-memory recordset whose columns come from the additional field names, the custom
 * converter's required mapped fields, tSID and the first object's public properties. It then adds
 * each object as a row through ConvertibleObject, which calls back into this class's IsException,
 * Convert and ValidateAdd hooks. Next it stamps the AdditionalFieldValues onto the current row.
 * Errors are logged and swallowed, so callers never see an exception and may get no file or a null
 * recordset.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CyneZo;
using MqUtilsNET;
using MqCenCore;

namespace RecordImporter
{
    public class Converter : IDataFieldConverter
    {
        /// <summary>
        /// Set from T on each ObjectsToRecordset call and read only by its log messages.
        /// </summary>
        private Type _sourceObjectType;
        /// <summary>
        /// The columns that CreateRSFields adds come from this converter's RequiredMappedFields,
        /// not from the RequiredMappedFields property on this class.
        /// </summary>
        public IDataFieldConverter CustomConverter { get; set; }
        /// <summary>
        /// Values that ConvertToXML hands to ObjectsToRecordset to write onto every added row.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }
        public List<MappedField> RequiredMappedFields { get; set; }

        public void ConvertCSVToXML(string csvFile, ExtDataConversionParams conversionParams)
        {
            DataTable dt;
            CyneZo.VNDataTable vnDT;
            ADODB.Recordset recordset;
            string outrsFilePath;

            try
            {
                outrsFilePath = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);

                MqEventLog.LogInformation("Converting csv from " + csvFile + " into XML file:" + outrsFilePath, MqEventLog.EventLogLevel.Critical);

                dt = CSV.CSVFileToDataSet(csvFile, true, true);
                // A null table means no file is written and nothing more is logged.
                if (dt != null) {
                    foreach (DataColumn  dc in dt.Columns)
                    {
                        MqEventLog.LogInformation(dc.ColumnName + " is a " + dc.DataType.ToString(), MqEventLog.EventLogLevel.Critical);
                    }

                    // Column types are logged before and after the recordset conversion so the two
                    // can be compared in the log.
                    vnDT = new VNDataTable(dt);
                    recordset = vnDT.ConvertToRecordset();

                    foreach (ADODB.Field field in recordset.Fields)
                    {
                        MqEventLog.LogInformation(field.Name + " is a " + field.Type.ToString(), MqEventLog.EventLogLevel.Critical);
                    }

                    XML.RecordsetToADOXML(recordset, outrsFilePath);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null conversionParams or an unreadable CSV, ends here,
                // and the caller gets no exception and no file.
                MqEventLog.LogError(ex);
            }
        }

        public void ConvertToXML<T>(IList<T> sourceCollectionObjects, ExtDataConversionParams conversionParams)
        {
            string outrsFilePath;
            ADODB.Recordset recordset = null;

            try
            {
                // Path.Combine throws on a null folder or file name, which the catch below logs.
                outrsFilePath = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);

                MqEventLog.LogInformation("Converting objects into file:" + outrsFilePath, MqEventLog.EventLogLevel.Critical);

                if (sourceCollectionObjects != null)
                {
                    recordset = ObjectsToRecordset(sourceCollectionObjects, conversionParams.AdditionalFields, this.AdditionalFieldValues);
                    MqEventLog.LogInformation("recordset.RecordCount: " + (recordset == null ? 0 : recordset.RecordCount), MqEventLog.EventLogLevel.Info);

                    // No or an empty recordset writes no file, so an empty input, or one whose
                    // objects ValidateAdd rejected, leaves no output behind.
                    if (recordset != null && recordset.RecordCount != 0)
                    {
                        XML.RecordsetToADOXML(recordset, outrsFilePath);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Columns come from the runtime type of the first object, not from T, and every later
        /// object is read with those same PropertyInfo objects, so all objects should share that
        /// runtime type.
        /// </summary>
        public ADODB.Recordset ObjectsToRecordset<T>(IList<T> sourceCollectionObjects, IList<string> additionalFields, FieldValueCollection additionalFldValues)
        {
            PropertyInfo[] sourcePropsInfo;
            ADODB.Recordset recordset = null;

            try
            {
                this._sourceObjectType = typeof(T);
                MqEventLog.LogInformation("Converting objects from type:" + this._sourceObjectType.Name, MqEventLog.EventLogLevel.Critical);

                //Do the conversion only if there are source objects
                if (((sourceCollectionObjects != null) && (sourceCollectionObjects.Count > 0)))
                {
                    //Obtain all source properties for field mapping
                    sourcePropsInfo = sourceCollectionObjects[0].GetType().GetProperties();

                    //Create recordset and fields to save objects
                    recordset = this.CreateRSToSave(sourcePropsInfo, additionalFields);

                    foreach (T sourceObj in sourceCollectionObjects)
                    {
                        ConvertibleObject<T> cObj = new ConvertibleObject<T>(sourceObj, this);
                        cObj.ConvertToRecord(recordset, sourcePropsInfo);
                        // Runs once per object, after ConvertToRecord, and writes onto whatever
                        // row is current.
                        SaveRecordCustomFields(recordset, additionalFldValues);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("No objects in the collection of " + this._sourceObjectType, MqEventLog.EventLogLevel.Critical);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Null when the list is null or empty or when building the recordset threw; otherwise
            // the open recordset with one row per accepted object.
            return recordset;
        }

        /// <summary>
        /// Looks up each value's field through fldValues.Project.Fields by ID and writes the value
        /// only where a column of that field's name exists. It then commits with Update; the EOF
        /// check skips all of this when there is no current row, as in a recordset with no rows
        /// yet.
        /// </summary>
        private void SaveRecordCustomFields(ADODB.Recordset recordset, FieldValueCollection fldValues)
        {
            Field field;
            if ((recordset != null) && ((fldValues != null)))
            {
                if (recordset.EOF == false)
                {
                    foreach (FieldValue fldValue in fldValues)
                    {
                        field = fldValues.Project.Fields.GetField(fldValue.ID);
                        if (MqCenUtils.FieldExistsInRec(recordset, field.Name))
                        {
                            recordset.Fields[field.Name].Value = fldValue.Value;
                        }
                    }

                    recordset.Update();
                }
            }
        }

        /// <summary>
        /// Returns its argument unchanged; ConvertibleObject passes every value through it before
        /// writing.
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            return str;
        }

        private ADODB.Recordset CreateRSToSave(PropertyInfo[] objProps, IList<string> additionalFields)
        {
            ADODB.Recordset recordset;

            recordset = new ADODB.Recordset();

            // No connection and a client-side cursor make this a purely in-memory recordset.
            recordset.ActiveConnection = null;
            recordset.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
            recordset.CursorType = ADODB.CursorTypeEnum.adOpenKeyset;
            recordset.LockType = ADODB.LockTypeEnum.adLockOptimistic;

            this.CreateRSFields(recordset, objProps, additionalFields);
            // Opening with no source or connection creates an empty recordset from the appended
            // fields, so the fields must be appended before this call.
            recordset.Open(Type.Missing, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

            return recordset;
        }

        /// <summary>
        /// Appends columns in this order: additional fields, required mapped fields, tSID, then one
        /// per property, all as 500-character wide strings. Appending a name twice makes Append
        /// throw, which ObjectsToRecordset logs before returning null.
        /// </summary>
        private void CreateRSFields(ADODB.Recordset recordset, PropertyInfo[] props, IList<string> additionalFields)
        {
            if (additionalFields != null)
            {
                foreach (string additionalField in additionalFields)
                {
                    recordset.Fields.Append(additionalField, ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, Type.Missing);
                }
            }

            if ((CustomConverter != null) && (CustomConverter.RequiredMappedFields != null))
            {
                foreach (MappedField mappedField in CustomConverter.RequiredMappedFields)
                {
                    recordset.Fields.Append(mappedField.ExternalFieldName, ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, Type.Missing);
                }
            }

            recordset.Fields.Append("tSID", ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, Type.Missing);

            foreach (PropertyInfo prop in props)
            {
                MqEventLog.LogInformation("Adding field to recordset: " + prop.Name, MqEventLog.EventLogLevel.Critical);
                recordset.Fields.Append(prop.Name, ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, Type.Missing);
            }
        }

        /// <summary>
        /// Returning true sends the property through Convert instead of the type-based conversion
        /// in ConvertibleObject.
        /// </summary>
        public virtual bool IsException(PropertyInfo sourcePropInfo)
        {
            return false;
        }

        /// <summary>
        /// Receives the object, the raw value, the property and the recordset as
        /// targetConvertedValues. It may rename the target column through targetFieldName and name
        /// a second column that gets the same value; the result is written as the field's string
        /// value.
        /// </summary>
        public virtual string Convert<T>(T sourceObj, object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
        {
            additionalTargetFieldName = "";
            return "";
        }

        /// <summary>
        /// Returning false skips the object, so no row is added for it.
        /// </summary>
        public virtual bool ValidateAdd<T>(T sourceValue)
        {
            return true;
        }
    }
}
