/*
 * Pulls schools, then each school's teachers and students, from a OneRoster v1.1 REST service and
 * feeds them through the user import rule. Import pages through the schools endpoint 100 at a
 * time. For each school, AddLocation finds or builds a matching location, and ShouldImport checks
 * a client setting to decide whether ImportStaff and ImportStudents run. Those two page through
 * their own endpoints the same way, turn each page into a DataTable, let OneRosterDataConverter
 * adjust it with the school's location, and import it into the built-in Teachers or Students
 * group. InitializeImport must come before the loops and FinalizeImport follows them, and every
 * failure is logged rather than thrown to the caller.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RecordImporter.Entities.OneRoster;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    public class OneRosterImporter
    {
        /// <summary>
        /// Bearer token sent on every request built by GetHttpClient; the constructor's value
        /// replaces this empty default.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Session used for location lookups and creation and for reading the import setting in
        /// ShouldImport.
        /// </summary>
        private MqCensusSessionCore _session;
        private UserImportRule _importRule;
        /// <summary>
        /// Running totals across all schools, added to only after a school's paging finishes
        /// without an exception; nothing in this class resets them, so a second Import call on the
        /// same instance adds to the first run's counts.
        /// </summary>
        private int _totalStudents;
        private int _totalStaff;
        /// <summary>
        /// Stores the collaborators only; no request is made until Import is called.
        /// </summary>
        public OneRosterImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// Drives the whole run. The outer catch logs any failure, including a non-success schools
        /// page, and returns without running FinalizeImport; failures inside ImportStaff or
        /// ImportStudents are logged there, and the school loop goes on to the next school.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("Getting schools, students and staff", MqEventLog.EventLogLevel.on, "Import");

                var client = GetHttpClient();

                string strQueryString = "";

                // Prepares the rule definition before any page is imported; it pairs with
                // FinalizeImport after the loop.
                _importRule.ImpRuleDefinition.InitializeImport(false);
                int intCurrentOffset = 0;
                Boolean boolMoreRecords = true;

                // Paging loop: the offset runs 0, 100, 200 and so on, and the loop ends only when
                // a page deserializes to null or carries no school list. For example, if offset
                // 200 returns no orgs.school, three requests are made and the third stops the
                // loop.
                while (boolMoreRecords)
                {
                    strQueryString = "ims/oneroster/v1p1/schools?limit=100&offset=" + intCurrentOffset;
                    MqEventLog.LogInformation("strQuery=" + strQueryString, MqEventLog.EventLogLevel.on, "Import");
                    // Query to get schools
                    var response = await client.GetAsync(strQueryString).ConfigureAwait(false);

                    // A non-success status, such as Unauthorized for a rejected token, throws with
                    // the status name; the outer catch logs it, and no later school pages are
                    // requested.
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("schoolsString=" + schoolsString, MqEventLog.EventLogLevel.on, "Import");
                        // The whole response body was logged just above, and the same string is
                        // deserialized into the container here.
                        OneRosterSchoolContainer jsonContainer = JsonConvert.DeserializeObject<OneRosterSchoolContainer>(schoolsString);
                        // A null container, such as an empty body, ends the paging.
                        if (jsonContainer == null)
                        {
                            boolMoreRecords = false;
                        }
                        else
                        {
                            if (jsonContainer.orgs.school == null)
                            {
                                // We're done
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + jsonContainer.orgs.school.Count + "schools", MqEventLog.EventLogLevel.on, "Import");
                                foreach (OneRosterSchoolDetail school in jsonContainer.orgs.school)
                                {
                                    // The location is looked up or created before either user type
                                    // is imported, so staff and students of one school get the
                                    // same location object. That object may be null if AddLocation
                                    // could neither find nor build one.
                                    VNLocation schoolLocation = AddLocation(school);
                                    // Teachers and staff share one switch: ShouldImport answers
                                    // for the teacher category by checking the Staff choice.
                                    if (ShouldImport(UserAccount.CategoryEnum.teacher))
                                    {
                                        // Staff are imported before students for each school, so
                                        // this school's teachers are already in place when its
                                        // students are converted.
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                    }

                                    if (ShouldImport(UserAccount.CategoryEnum.student))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }

                    // Increase the offset for next time
                    intCurrentOffset += 100;

                }

                // Reached only if every schools page succeeded, since any throw jumps straight to
                // the catch.
                _importRule.ImpRuleDefinition.FinalizeImport();

                // The totals include only schools whose staff or student paging ended without an
                // exception.
                MqEventLog.LogInformation("Total students found=" + _totalStudents + " and staff=" + _totalStaff, MqEventLog.EventLogLevel.on, "Import");
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Returns the location whose name matches the school, or builds a country, city and school
        /// chain when none matches and the school has metadata. The result is null when nothing
        /// matches and there is no metadata, when the school record's Add returns 0 or less, or
        /// when an exception is logged.
        /// </summary>
        private VNLocation AddLocation(OneRosterSchoolDetail school)
        {
            VNLocation location = null;
            try
            {
                Field locationField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);

                // This function searches for a location with this name at the last level that has locations. See note in function about change on 7/25/14.
                MqEventLog.LogInformation("looking for location " + school.name, MqEventLog.EventLogLevel.on, "AddLocation");
                // A null result here is what triggers the manual build below; a non-null one is
                // returned as is.
                VNLocation rootLocation = _session.Locations.FindMatchOrCreateInLevel(school.name, null, locationField);
                if (rootLocation == null)
                {
                    // Only creates a fake location if there is more information about that school
                    MqEventLog.LogInformation("location not found, so create one", MqEventLog.EventLogLevel.on, "AddLocation");

                    // Without metadata there is no city to build a chain from, so the method falls
                    // through and returns null.
                    if (school.metadata != null)
                    {
                        string strCountryName = DefaultCountry();
                        // Each Add returns the new ID, which becomes the next level's parent: the
                        // country goes under parent 0, the city under the country, and the school
                        // under the city.
                        VNLocation locCountryRec = new VNLocation(_session) { ShortName = strCountryName, Level = VNLocation.LevelEnum.country, Status = Role.Status.active };
                        locCountryRec.SetParentID(0);
                        int countryID = locCountryRec.Add();
                        VNLocation locationCityRec = new VNLocation(_session) { ShortName = school.metadata.city, Level = VNLocation.LevelEnum.city, Country = strCountryName, Status = Role.Status.active };
                        locationCityRec.SetParentID(countryID);
                        int intCityID = locationCityRec.Add();
                        VNLocation locationSchoolRec = new VNLocation(_session) { ShortName = school.name, Level = VNLocation.LevelEnum.school, Country = strCountryName, City = school.metadata.city, Status = Role.Status.active };
                        locationSchoolRec.SetParentID(intCityID);
                        int intSchoolID = locationSchoolRec.Add();
                        // A positive ID counts as success; the stored record is then fetched from
                        // the session by that ID.
                        if (intSchoolID > 0)
                        {
                            location = _session.Locations.Get(intSchoolID);
                        }
                    }
                }
                else
                {
                    // Return the existing location
                    MqEventLog.LogInformation("Found location " + rootLocation.ID, MqEventLog.EventLogLevel.on, "AddLocation");
                    location = rootLocation;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return location;
        }

        /// <summary>
        /// Reads the OneRoster client setup's multi-choice TypesToImport field on every call. A
        /// student needs the Students choice, and a teacher or staff member needs the Staff choice.
        /// Any other category, a null value or a logged exception gives false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            var should = false;

            try
            {
                MultiChoiceValues listToImport = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.ClientSetup_OneRoster).GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_OneRoster);
                if (listToImport != null)
                {
                    if (type == UserAccount.CategoryEnum.student)
                    {
                        if (listToImport.Values.Contains("Students"))
                        {
                            should = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.teacher || type == UserAccount.CategoryEnum.staff)
                    {
                        if (listToImport.Values.Contains("Staff"))
                        {
                            should = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return should;
        }

        /// <summary>
        /// Fixed country name used for the country record and as the Country of the city and school
        /// records built in AddLocation.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages through one school's students 100 at a time and imports each page as its own
        /// table. Exceptions, including the one thrown for a non-success status, are caught and
        /// logged here. Import then moves on to the next school, and this school's count is not
        /// added to _totalStudents.
        /// </summary>
        private async Task ImportStudents(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Students", MqEventLog.EventLogLevel.on, "ImportStudents");

                // Reset is called once per school, before its first page is requested.
                _importRule.Reset();
                var client = GetHttpClient();
                int studentCount = 0;

                int intCurrentOffset = 0;
                Boolean boolMoreRecords = true;

                MqEventLog.LogInformation("Getting Students for " + school.name, MqEventLog.EventLogLevel.on, "ImportStudents");
                while (boolMoreRecords)
                {
                    // The school's sourceId forms the path, so each school is paged separately;
                    // for example, offset 100 asks for the second block of up to 100 students.
                    string strQueryString = "ims/oneroster/v1p1/schools/" + school.sourceId + "/students?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQueryString, MqEventLog.EventLogLevel.on, "ImportStudents");

                    var response = await client.GetAsync(strQueryString).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string studentsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentString=" + studentsString, MqEventLog.EventLogLevel.on, "ImportStudents");
                        OneRosterStudentContainer jsonContainer = JsonConvert.DeserializeObject<OneRosterStudentContainer>(studentsString);
                        if (jsonContainer == null)
                        {
                            boolMoreRecords = false;
                        }
                        else
                        {
                            var data = jsonContainer.users.student;
                            if (data == null)
                            {
                                // We're done
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + data.Count + "students", MqEventLog.EventLogLevel.on, "ImportStudents");
                                // TotalProcessed is set to this page's size, not a running total:
                                // a 100-row page followed by a 30-row page leaves it at 30.
                                _importRule.ImpRuleDefinition.TotalProcessed = data.Count;
                                ImportToDataTableConverter converter = new ImportToDataTableConverter
                                {
                                    ConvertPropertiesInLowerLevels = true
                                };
                                // Nested JSON properties are flattened into columns too, because
                                // ConvertPropertiesInLowerLevels is on.
                                DataTable table = converter.Convert(data, _importRule.ImpRuleDefinition);
                                // The student category default is added after the table is built
                                // and before conversion and import, and this happens again on
                                // every page.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.student).ToString());

                                OneRosterDataConverter studentConverter = new OneRosterDataConverter();
                                studentConverter.ConvertAll(table, _session, _importRule.ImpRuleDefinition, schoolLocation);

                                // Import students into: BuiltinGroups.Students
                                _importRule.Import(table, new string[] { UserGroup.BuiltinGroups.Students.Name });
                                // studentCount grows per page, so pages of 100, 100 and 30 give
                                // 230.
                                studentCount += data.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }

                    // Increase the offset for next time
                    intCurrentOffset += 100;

                }


                // SetLastRunData runs on the definition passed in by Import, and only after paging
                // ends without an exception.
                importRule.SetLastRunData();

                _totalStudents += studentCount;
                MqEventLog.LogInformation("Found " + studentCount + " students at " + school.name, MqEventLog.EventLogLevel.on, "ImportStudents");
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Same paging and import flow as ImportStudents, but against the school's teachers
        /// endpoint, with the staff category and the Teachers group. A null school queries school
        /// id 0 and is logged as the district office.
        /// </summary>
        private async Task ImportStaff(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Staff", MqEventLog.EventLogLevel.on, "ImportStaff");

                _importRule.Reset();
                var client = GetHttpClient();
                int staffCount = 0;

                int intCurrentOffset = 0;
                Boolean boolMoreRecords = true;

                var schoolID = "0";
                var schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.sourceId;
                    schoolName = school.name;
                }

                MqEventLog.LogInformation("Getting Staff for " + schoolName, MqEventLog.EventLogLevel.on, "ImportStaff");
                while (boolMoreRecords)
                {
                    string strQueryString = "ims/oneroster/v1p1/schools/" + schoolID + "/teachers?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQueryString, MqEventLog.EventLogLevel.on, "ImportStaff");

                    var response = await client.GetAsync(strQueryString).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string staffsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("staffString=" + staffsString, MqEventLog.EventLogLevel.on, "ImportStaff");
                        OneRosterStaffContainer jsonContainer = JsonConvert.DeserializeObject<OneRosterStaffContainer>(staffsString);
                        if (jsonContainer == null)
                        {
                            boolMoreRecords = false;
                        }
                        else
                        {
                            var data = jsonContainer.users.staff;
                            if (data == null)
                            {
                                // We're done
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + data.Count + "staffs", MqEventLog.EventLogLevel.on, "ImportStaff");
                                // Set per page as in ImportStudents, so only the last page's size
                                // remains.
                                _importRule.ImpRuleDefinition.TotalProcessed = data.Count;
                                ImportToDataTableConverter converter = new ImportToDataTableConverter
                                {
                                    ConvertPropertiesInLowerLevels = true
                                };
                                DataTable table = converter.Convert(data, _importRule.ImpRuleDefinition);
                                // Rows default to the staff category value, even though they come
                                // from the teachers endpoint and go into the Teachers group.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.staff).ToString());

                                OneRosterDataConverter staffConverter = new OneRosterDataConverter();
                                // Staff get the school's location, as students do, so that the
                                // students' homeroom teacher lookups find them at that school.
                                staffConverter.ConvertAll(table, _session, _importRule.ImpRuleDefinition, schoolLocation);

                                // Import staff into: BuiltinGroups.Teachers
                                _importRule.Import(table, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
                                staffCount += data.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }

                    // Increase the offset for next time
                    intCurrentOffset += 100;

                }


                // Reached only when every teachers page for this school succeeded.
                importRule.SetLastRunData();

                _totalStaff += staffCount;
                MqEventLog.LogInformation("Found " + staffCount + " staff at " + schoolName, MqEventLog.EventLogLevel.on, "ImportStaff");
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Builds a new client on each call. The relative query paths used by the import methods
        /// resolve against ServiceURL under standard Uri rules, so a ServiceURL with its own path
        /// segment needs a trailing slash to keep that segment.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            // Set up to call the API
            var client = new HttpClient
            {
                BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL)
            };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // TryAddWithoutValidation adds the raw bearer header without the typed header parser
            // checking its format.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_authToken}");

            return client;
        }
    }
}
