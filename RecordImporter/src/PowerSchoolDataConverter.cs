/*
 * Adjusts a DataTable of PowerSchool user rows in place before import, then hands each column to
 * UserDataConverter. ConvertAll reads the category from the rule's default values to choose an s
 * or t prefix for the external PowerSchool ID. It also writes the school location's full name and
 * a looked-up homeroom teacher name into their mapped columns, and maps the PowerSchool staff type
 * code onto the teacher or staff category. LookupTeacher searches the session's user accounts by
 * last name, teacher category and location. Errors are logged and rethrown.
 */
using System;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    internal class PowerSchoolDataConverter
    {
        /// <summary>
        /// The rule's MappedFields tie each program field to the external column name used to index
        /// the row. A mapped column that is absent from the table makes the row indexer throw, and
        /// that exception is logged and rethrown.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                UserAccount.CategoryEnum iCategory;

                // Determine whether this is a student or staff import
                string strTablePrefix = "";
                UserDataConverter converter = new UserDataConverter(session) { ImportRule = rule };

                if (rule != null)
                {
                    // The category comes from the rule's default values. A non-numeric default
                    // makes int.Parse throw, and the conversion fails to its caller.
                    var defaultCategory = rule.DefaultValues.Find(x => x.FieldID == UserAccount.DtsFields.Category.ID);
                    // Only a student or staff default sets a prefix; a teacher default, a missing
                    // default or a null rule leaves it empty, which skips the ID step.
                    if (defaultCategory != null)
                    {
                        iCategory = (UserAccount.CategoryEnum)int.Parse(defaultCategory.DefaultValue);
                        if (iCategory == UserAccount.CategoryEnum.student)
                        {
                            strTablePrefix = "s";
                        }
                        else if (iCategory == UserAccount.CategoryEnum.staff)
                        {
                            strTablePrefix = "t";
                        }
                    }
                }

                if (records != null)
                {
                    // Tweak values on the row as needed
                    MappedField psID = null;
                    // The external ID step needs both a prefix and a mapped PowerSchool ID field.
                    if (strTablePrefix != "")
                    {
                        // Add an indicator to record external PowerSchool ID as student or staff
                        psID = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                    }

                    foreach (DataRow row in records.Rows)
                    {

                        if (psID != null)
                        {
                            string strValue = MqCenUtils.IfNull(row[psID.ExternalFieldName]);
                            if (strValue != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + strValue, MqEventLog.EventLogLevel.on, "ConvertAll");
                                // The prefix marks the ID as student or staff, so student 1234
                                // becomes s1234 and staff 1234 becomes t1234; empty values are
                                // left unchanged.
                                row[psID.ExternalFieldName] = strTablePrefix + strValue;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + strTablePrefix + strValue, MqEventLog.EventLogLevel.on, "ConvertAll");
                            }
                        }

                        // Make sure the location/school value is set
                        if (schoolLocation != null)
                        {
                            // The location and homeroom teacher steps run only when a school
                            // location was passed in.
                            MappedField locfield = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (locfield != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(row[locfield.ExternalFieldName]), MqEventLog.EventLogLevel.on, "ConvertAll");
                                string strFullName = schoolLocation.ResolveFullName(3);
                                // The row's location value is replaced outright with the
                                // location's resolved full name, whatever the row held before.
                                row[locfield.ExternalFieldName] = strFullName;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(row[locfield.ExternalFieldName]), MqEventLog.EventLogLevel.on, "ConvertAll");
                            }

                            MappedField teacherField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (teacherField != null)
                            {
                                // Convert the teacher's name
                                var teacherLastName = MqCenUtils.IfNull(row[teacherField.ExternalFieldName]);
                                // A found teacher's Name replaces the last name. When no account
                                // matches, the column is set to empty rather than keeping the last
                                // name.
                                if (teacherLastName != "")
                                {
                                    var teacherName = "";

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + teacherLastName, MqEventLog.EventLogLevel.on, "ConvertAll");

                                    if (schoolLocation != null)
                                    {
                                        teacherName = LookupTeacher(teacherLastName, session, schoolLocation.ID);
                                    }

                                    // Set it back into the field
                                    row[teacherField.ExternalFieldName] = teacherName;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(row[teacherField.ExternalFieldName]), MqEventLog.EventLogLevel.on, "ConvertAll");
                                }
                            }
                        }

                        // Make sure the staff type is set to the program type that matches the value from powerschool
                        MappedField typeField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        // This step runs only when the category column is actually in the table,
                        // so a mapping without a matching column is skipped here.
                        if (typeField != null && VNDataRow.ColumnExists(row, typeField.ExternalFieldName))
                        {
                            string strPSValue = VNDataRow.Get(row, typeField.ExternalFieldName);
                            if (strPSValue != "")
                            {
                                //1=Teacher, 2=Staff, 3=Lunch Staff, 4=Substitute
                                UserAccount.CategoryEnum xType;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + strPSValue, MqEventLog.EventLogLevel.on, "ConvertAll");
                                // Code 1 becomes teacher, and any other non-empty code, such as 3,
                                // becomes staff; the category's integer value is written back as a
                                // string.
                                switch (strPSValue)
                                {
                                    case "1":
                                        xType = UserAccount.CategoryEnum.teacher;
                                        break;
                                    default:
                                        xType = UserAccount.CategoryEnum.staff;
                                        break;
                                }

                                row[typeField.ExternalFieldName] = ((int)xType).ToString();
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(row[typeField.ExternalFieldName]), MqEventLog.EventLogLevel.on, "ConvertAll");
                            }
                        }

                        // The per-column pass runs after all the changes above, so
                        // UserDataConverter sees the prefixed ID, the location name, the teacher
                        // name and the converted category.
                        MappedDataRow mappedRow = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Columns are matched to mapped fields by caption, ignoring case; a
                            // column with no mapping passes a null field.
                            MappedField mappedField = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            converter.ConvertMappedDataRowColumn(col, mappedRow, mappedField);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // Rethrown after logging so the caller sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Returns the Name of the first user account with this last name, the teacher category and
        /// this location ID. It returns an empty string when the last name is empty or nothing
        /// matches, and staff-category accounts are never matched.
        /// </summary>
        private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)
        {
            var name = "";

            // Find the staff person
            if (teacherLastName != "")
            {
                // Search for a match in this school
                var teacher = session.UserAccounts.FindFirst(UserAccount.DtsFields.Last_Name.Name, teacherLastName, 
                                    UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.teacher, 
                                    UserAccount.DtsFields.Location.Name, schoolLocation);
                if (teacher != null)
                {
                    name = teacher.Name;
                }
            }

            return name;
        }

        /// <summary>
        /// PowerSchool's staff type codes, matching the literal codes that the switch in ConvertAll
        /// tests.
        /// </summary>
        private enum PSStaffType
        {
            NotAssigned = 0,	//	Not Assigned
            Teacher = 1, //	Teacher
            Staff = 2, //	Staff
            LunchStaff = 3, //	Lunch Staff
            Substitute = 4 //	Substitute
        }                   
    }
}
