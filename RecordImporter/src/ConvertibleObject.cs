/*
 * Writes one object as one row of an already open ADO recordset. ConvertToRecord asks the
 * converter's ValidateAdd, then calls AddNew, copies each property whose name is a column, and
 * calls Update. Properties the converter claims through IsException are turned into strings by its
 * Convert. Others are converted by runtime type: collections by their first element, DateTime as a
 * short date, int and string directly, and null as an empty string. Failures are logged at each
 * level, so one failing property leaves only its own column unset.
 */
using ADODB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Reflection;

using MqUtilsNET;

namespace RecordImporter
{
    internal class ConvertibleObject<T>
    {
        /// <summary>
        /// Unknown matches no case in the switch, so a value of any other type is written as an
        /// empty string.
        /// </summary>
        private enum DataType
        {
            IntegerType,
            StringType,
            CollectionType,
            DateTimeType,
            Unknown
        }

        private T _objToConvert;
        private IDataFieldConverter _converter;

        public ConvertibleObject(T objToConvert, IDataFieldConverter converter)
        {
            this._objToConvert = objToConvert;
            this._converter = converter;
        }

        public void ConvertToRecord(Recordset recordset, PropertyInfo[] props)
        {
            try
            {
                // A null converter adds no row at all.
                if ((this._converter != null) && (this._converter.ValidateAdd<T>(this._objToConvert)))
                {
                    recordset.AddNew();

                    this.CopyValuesToRS(recordset, props);

                    // Update still runs when properties failed, since CopyPropertyValueToRS
                    // catches its own errors.
                    recordset.Update();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void CopyValuesToRS(Recordset recordset, PropertyInfo[] props)
        {
            try
            {
                foreach (PropertyInfo prop in props)
                {
                    this.CopyPropertyValueToRS(recordset, prop);
                }
            }
            catch (Exception ex)
            {   
                MqEventLog.LogError(ex);
            }
        }

        private void CopyPropertyValueToRS(Recordset recordset, PropertyInfo property)
        {
            try
            {
                bool includeProp = true;

                // The property's own name must be a column even when Convert later redirects the
                // value to another target field.
                if (MqCenUtils.FieldExistsInRec(recordset, property.Name))
                {
                    var objValue = property.GetValue(this._objToConvert);

                    string value = "";
                    string targetFieldName = property.Name;
                    string additionalTargetFieldName = "";

                    // Convert's result replaces the type-based conversion below, and it may change
                    // targetFieldName and set additionalTargetFieldName.
                    if ((this._converter != null) && (this._converter.IsException(property)))
                    {
                        value = this._converter.Convert(this._objToConvert, objValue, property, recordset, ref targetFieldName, out additionalTargetFieldName);
                        includeProp = false;
                    }

                    if (includeProp)
                    {
                        if (objValue != null)
                        {
                            switch (this.GetValueType(objValue))
                            {
                                case DataType.CollectionType:
                                    value = this.ManageCollectionTypes(this._objToConvert, property, objValue);
                                    break;
                                case DataType.DateTimeType:
                                    // Formatted with the current culture's short date pattern, so
                                    // the text depends on the machine's settings.
                                    value = ((DateTime)objValue).ToShortDateString();
                                    break;
                                case DataType.IntegerType:
                                    // Only an exact int matches; long, decimal, bool or enum
                                    // values fall to Unknown and become an empty string.
                                    value = ((int)objValue).ToString();
                                    break;
                                case DataType.StringType:
                                    value = (String)objValue;
                                    break;
                            }
                        }
                        else
                        {
                            value = String.Empty;
                        }
                    }

                    value = Converter.RemoveSpecialCharacters(value);

                    if (MqCenUtils.FieldExistsInRec(recordset, targetFieldName))
                    {
                        recordset.Fields[targetFieldName].Value = value;
                    }
                    else
                    {
                        MqEventLog.LogWarning("[" + targetFieldName + "] doesn't exist in the target recordset.");
                    }

                    // The additional target column gets the same string as the main target.
                    if (!string.IsNullOrEmpty(additionalTargetFieldName))
                    {
                        if (MqCenUtils.FieldExistsInRec(recordset, additionalTargetFieldName))
                        {
                            recordset.Fields[additionalTargetFieldName].Value = value;
                        }
                        else
                        {
                            MqEventLog.LogWarning("[" + additionalTargetFieldName + "] doesn't exist in the target recordset.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private DataType GetValueType(object value)
        {
            // The list test comes first so that lists and arrays are treated as collections.
            if (IsList(value))
            {
                return DataType.CollectionType;
            }
            else if (value.GetType() == typeof(DateTime))
            {
                return DataType.DateTimeType;
            }
            else if (value.GetType() == typeof(int))
            {
                return DataType.IntegerType;
            }
            else if (value.GetType() == typeof(String))
            {
                return DataType.StringType;
            }
            return DataType.Unknown;
        }

        private bool IsList(object value)
        {
            return (value is IList || IsGenericList(value));
        }

        private bool IsGenericList(object value)
        {
            var type = value.GetType();

            return type.IsGenericType && typeof(List<>) == type.GetGenericTypeDefinition();
        }

        private string ManageCollectionTypes(object obj, PropertyInfo property, object value)
        {
            string returnedValue = String.Empty;

            // An empty collection gives an empty string.
            if (((IList)value).Count > 0)
            {
                // The cast to IEnumerable<object> works only for reference-type elements; a list
                // of ints throws here, and CopyPropertyValueToRS logs it.
                var firstValueObj = ((IEnumerable<object>)property.GetValue(obj)).FirstOrDefault();
                // Only a string first element is used. For example, ["a", "b"] gives "a", while a
                // null or non-string first element gives an empty string.
                if (TryCast(firstValueObj, out returnedValue))
                {
                    returnedValue = firstValueObj.ToString();
                }
                else
                {
                    returnedValue = String.Empty;
                }
            }

            return returnedValue;
        }

        private static bool TryCast<T0>(object obj, out T0 result)
        {
            // The is test is false for null, so null yields false and the default value.
            if (obj is T0)
            {
                result = (T0)obj;
                return true;
            }

            result = default(T0);
            return false;
        }
    }
}
