/*
 * Rewrites the mapped field values of one imported user row in place, on its underlying DataRow.
 * ConvertMappedDataRow wraps the row with the import rule's mapped fields and sends each field,
 * with its column, to ConvertMappedDataRowColumn. That method runs the department or job step when
 * the field ID matches, and then the choice-value step for every field, so the choice step sees
 * text the role step has already replaced. Each step checks LookupMatch before doing any work and
 * records its result with AddMatch. ImportRule must be set before rows are converted, and errors
 * are logged rather than thrown.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using CyneZo;
using static MqCenCore.UserAccount;
using static CyneZo.VNDataRow;

namespace RecordImporter
{
    internal class UserDataConverter : DataConverter, IImportRecordConverter
    {
        /// <summary>
        /// Session used to build RolesMgr and to reach the users project in the role and choice
        /// steps.
        /// </summary>
        MqCensusSessionCore _session;
        public List<MqCenCore.MappedField> RequiredMappedFields { get; set; }
        public bool ConvertPropertiesInLowerLevels { get { return false; } }
        /// <summary>
        /// Its MappedFields list decides which columns ConvertMappedDataRow visits.
        /// </summary>
        public ImportRule ImportRule { get; set; }
        
        public UserDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                // If the column, the row, the field or the underlying DataRow is missing, the
                // field is left untouched and nothing is logged.
                if (col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null)
                {
                    MqEventLog.LogInformation($"Before convert,[{mappedField.ExternalFieldName}] value:{MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName])}");

                    // The department and job checks are separate ifs, and neither one returns, so
                    // a converted value still goes on to ConvertMappedField_ChoiceValue below.
                    if (mappedField.FieldID == DtsFields.Department.ID)
                    {
                        ConvertRecordField_Department(col, record, mappedField, ImportRule);

                    }

                    if (mappedField.FieldID == DtsFields.JobTitle.ID)
                    {
                        ConvertRecordField_Job(col, record, mappedField, ImportRule);
                    }


                    ConvertMappedField_ChoiceValue(col, record, mappedField);


                    MqEventLog.LogInformation($"After convert,[{mappedField.ExternalFieldName}] value:{MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName])}");


                }
            }
            catch (Exception e)
            {

                // The catch is per field, so when ConvertMappedDataRow loops over fields, a
                // failure here still lets the later fields be converted.
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Runs only for fields whose CreateChoiceValIfMissing is set. Empty text is written back
        /// unchanged.
        /// </summary>
        void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string recordValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (recordValue!="")
                    {
                        string origval = recordValue;
                        // LookupMatch can fill recordValue through ref. When it reports a match
                        // for the original text, the role lookup is skipped.
                        if (!LookupMatch(mappedField.ExternalFieldName, origval,ref recordValue))
                        {
                            RolesMgr roles = new RolesMgr(_session);
                            // A missing department is added. The source text is then replaced by
                            // the string form of what Add returns, while an existing department
                            // keeps the source text.
                            if (!roles.Exists(MqCenCore.Role.Type.Department, recordValue))
                            {
                                recordValue = roles.Add(MqCenCore.Role.Type.Department, recordValue).ToString();
                            }
                            // Stores the original text against the result under this field's name.
                            // A later row with the same text can then match in LookupMatch and
                            // skip the role check.
                            AddMatch(mappedField.ExternalFieldName, origval, recordValue);

                        }

                    }

                    // The value is always written back, even when no step changed it.
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = recordValue;
                }
            }
            catch (Exception e)
            {

                MqEventLog.LogError(e);
            }

        }

        /// <summary>
        /// Same flow as the department step, but it checks and adds roles of type Job.
        /// </summary>
        void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string recordValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (recordValue != "")
                    {
                        string origval = recordValue;
                        if (!LookupMatch(mappedField.ExternalFieldName, origval, ref recordValue))
                        {
                            RolesMgr roles = new RolesMgr(_session);
                            if (!roles.Exists(MqCenCore.Role.Type.Job, recordValue))
                            {
                                recordValue = roles.Add(MqCenCore.Role.Type.Job, recordValue).ToString();
                            }
                            AddMatch(mappedField.ExternalFieldName, origval, recordValue);

                        }

                    }

                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = recordValue;


                }

            }
            catch (Exception e)
            {

                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Always returns false; this converter does not fill columns from source objects.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        /// <summary>
        /// Always returns true, so every source object passes this check.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        /// <summary>
        /// Applies only to fields that the users project defines as single or multiple choice.
        /// Fields that cannot be found there, or that have any other type, are left as they are.
        /// </summary>
        void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if (col != null && record != null)
            {
                var usersProject = _session.Projects.GetUsersProject();
                if (usersProject != null)
                {
                    Field f = usersProject.Fields.GetField(mappedField.FieldID);
                    if (f != null)
                    {

                        if (f.DataType == DataType.SingleChoice || f.DataType == DataType.MultipleChoice)
                        {
                            string recordValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                            if (recordValue != "")
                            {
                                string origval = recordValue;
                                if (!LookupMatch(mappedField.ExternalFieldName, origval, ref recordValue))
                                {
                                    
                                    string realName = string.Empty;
                                    int index;
                                    // Resolves the source text as an alias. The index that comes
                                    // back decides, in the test below, whether realName replaces
                                    // the text.
                                    realName = f.ChoiceValues.FirstNameFromAlias(recordValue, out index);
                                    
                                    // An index of 0 or ChoiceTable.NOT_FOUND keeps the source
                                    // text as it is; any other index swaps in the real choice
                                    // name.
                                    if (index != 0 && index != ChoiceTable.NOT_FOUND)
                                    {
                                        recordValue = realName;
                                    }
                                    
                                    // The result is recorded even when the text stayed the same,
                                    // so the same text is matched next time.
                                    AddMatch(mappedField.ExternalFieldName, origval, recordValue);
                                }
                            }
                            // Written back inside the choice-type branch only, so fields of other
                            // types are never rewritten here.
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = recordValue;
                        }

                    }
                }

            }

        }


        /// <summary>
        /// Throws nothing and returns nothing. The DataRow passed in is changed in place, one
        /// mapped field at a time, in the rule's order.
        /// </summary>
        public void ConvertMappedDataRow(DataRow row, DataColumnCollection columns)
        {
            try
            {
                MappedDataRow record = new MappedDataRow(this.ImportRule.MappedFields, row);


                foreach (MappedField mf in this.ImportRule.MappedFields)
                {
                    // When no column is found, col is null and the guard in
                    // ConvertMappedDataRowColumn skips that field.
                    DataColumn col = VNDataRow.GetDataColumn(mf.ExternalFieldName, columns);
                    ConvertMappedDataRowColumn(col, record, mf);
                }


            }
            catch (Exception e)
            {

                MqEventLog.LogError(e);
            }
        }

    }
}
