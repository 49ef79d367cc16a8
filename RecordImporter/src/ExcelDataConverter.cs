/*
 * Walks every column of the imported table and, for each column the import rule has no mapping
 * for, looks for a project field with that name. When one is found, a mapping is added to the rule
 * in memory, so later conversion can read that column.
 */
using System;
using System.Data;

using MqCenCore;
using MqUtilsNET;

using CyneZo;

namespace RecordImporter
{
    class ExcelDataConverter
    {
        public void LoadAdditionalMappings(DataTable records,
                                            VNProject tgtProject,
                                            ImportRule rule)
        {
            try
            {
                if (records != null)
                {
                    foreach (DataColumn col in records.Columns)
                    {
                        // Names are compared in lower case, so a mapping of "SERIAL" covers a
                        // column "Serial". A mapping whose ExternalFieldName is null would throw
                        // here and end the loop.
                        if (!rule.MappedFields.Exists((x => x.ExternalFieldName.ToLower() == col.ColumnName.ToLower())))
                        {
                            MqEventLog.LogWarning($"There is no mapping for {col.ColumnName} in the {rule.Name} import rule field mappings.", MqEventLog.EventLogLevel.Details);
                            if (tgtProject != null)
                            {
                                // The second argument is true, so the field lookup ignores the
                                // field type.
                                Field fld = tgtProject.Fields.GetField(col.ColumnName, true);   //get the field but ignore type
                                if (fld != null)
                                {
                                    MappedField mappedField = new MappedField(tgtProject.Session, rule.ID)
                                    {
                                        ExternalFieldName = col.ColumnName,
                                        FieldID = fld.ID
                                    };
                                    MqEventLog.LogInformation("Adding mapping in memory for " + col.ColumnName + " to " + fld.ID, MqEventLog.EventLogLevel.Details);
                                    // The mapping exists only on this rule object in memory.
                                    // Columns with no matching field stay unmapped. If an
                                    // exception occurs, it is logged and the loop stops, but
                                    // mappings already added remain.
                                    rule.MappedFields.Add(mappedField);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
