/*
 * Prepares each row of OneRoster user data and converts it with a UserDataConverter bound to the
 * import rule. When a school location is given, each row is first edited in place. The column
 * mapped to the Location field is overwritten with the school's full name from ResolveFullName(3).
 * A non-empty column mapped to Homeroom_Teacher is replaced with an empty string. Every row is
 * then passed to ConvertMappedDataRow. Any exception is logged and stops the remaining rows.
 */
using System;
using System.Data;
using System.Linq;
using MqUtilsNET;
using MqCenCore;

namespace RecordImporter
{
    internal class OneRosterDataConverter
    {
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                UserDataConverter converter = new UserDataConverter(session);
                converter.ImportRule = rule;

                // A null table converts nothing and logs nothing.
                if (records != null)
                {
                    foreach (DataRow record in records.Rows)
                    {
                        if (schoolLocation != null)
                        {
                            // The mapping is looked up again for each row; if several mappings
                            // target Location, only the first is used.
                            MappedField locationField = (from f in rule.MappedFields where f.FieldID == UserAccount.DtsFields.Location.ID select f).FirstOrDefault();
                            if (locationField != null)
                            {
                                MqEventLog.LogInformation("Before convert, loc value = " + MqCenUtils.IfNull(record[locationField.ExternalFieldName]));
                                string locationText = schoolLocation.ResolveFullName(3);

                                // Set the locnation field.  It may have more information, such as room #.
                                record[locationField.ExternalFieldName] = locationText;

                                MqEventLog.LogInformation("After convert, loc value = " + MqCenUtils.IfNull(record[locationField.ExternalFieldName]));
                            }
                            MappedField teacherField = (from f in rule.MappedFields where f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID select f).FirstOrDefault();
                            if (teacherField != null)
                            {
                                string teacherText = MqCenUtils.IfNull(record[teacherField.ExternalFieldName]);
                                if (teacherText != "")
                                {
                                    string tagText = "";
                                    MqEventLog.LogInformation("Before convert, teacher value = " + teacherText);
                                    // tagText stays empty, so a non-empty teacher value is cleared
                                    // before conversion.
                                    record[teacherField.ExternalFieldName] = tagText;
                                    MqEventLog.LogInformation(" After convert, teacher value = " + MqCenUtils.IfNull(record[teacherField.ExternalFieldName]));
                                }
                            }
                        }
                        // Runs for every row, whether or not a school location was given.
                        converter.ConvertMappedDataRow(record, records.Columns);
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
