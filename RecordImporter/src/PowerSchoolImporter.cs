/*
 * Pulls a district, its schools, staff and students from a PowerSchool web API using a bearer
 * token, and feeds them into the user import rule given to the constructor. Import resolves or
 * creates the district organization and imports district-office staff. It then pages through
 * schools, finding or creating a location for each one and importing that school's staff and
 * active students page by page. Each page is flattened into a DataTable, given default values, and
 * for students enriched with extension fields fetched one student at a time, then converted and
 * passed to the import rule. TestPowerSchoolExtensions and GetStudentCount are logging-only runs
 * that close the shared session when they finish.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RecordImporter.Entities.PowerSchool;
using System.Data;
using System.Collections.Generic;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using System.Linq;

namespace RecordImporter
{
  class PowerSchoolImporter
  {
    /// <summary>
    /// Shared by every method for organization, location, project and settings lookups; the two
    /// diagnostic methods close it when they finish.
    /// </summary>
    MqCenCore.MqCensusSessionCore _session;
    /// <summary>
    /// Its ImpRuleDefinition supplies ServiceURL, MappedFields and the default-value store, and
    /// ImportStaff and ImportStudents Reset it before each batch.
    /// </summary>
    UserImportRule _importRule;
    /// <summary>
    /// Sent as the Bearer value of the Authorization header on every client built by GetHttpClient.
    /// </summary>
    string _authToken = "";
    /// <summary>
    /// Running totals that ImportStudents and ImportStaff add to after each school; Import logs
    /// them at the end, and nothing in this class resets them.
    /// </summary>
    int _totalStudents;
    int _totalStaff;
    /// <summary>
    /// Set by GetExtensionsFromMappings after its first pass, so later calls return the cached
    /// _extensions string and do not read the mappings again.
    /// </summary>
    bool _extensionsRetreived;
    string _extensions = "";
    /// <summary>
    /// Marks a mapped external field name as a PowerSchool extension field, read as
    /// EXT.table.field: the second segment names the extension table and the third names the field.
    /// </summary>
    const string EXTENSION_PREFIX = "EXT.";

    /// <summary>
    /// Only stores its arguments. GetHttpClient later needs importRule.ImpRuleDefinition.ServiceURL
    /// to be an absolute URI, otherwise every request method fails when it builds its client.
    /// </summary>
    public PowerSchoolImporter(UserImportRule importRule,
                               MqCenCore.MqCensusSessionCore session,
                               string authToken)
    {
      _session = session;
      _importRule = importRule;
      _authToken = authToken; 
    }

    /// <summary>
    /// Trial run for checking the mappings. It reads the district, the first page of five schools
    /// and the first ten active students of each school, then converts them and logs each mapped
    /// column. It never calls _importRule.Import; the converted rows are only logged.
    /// </summary>
    public async Task TestPowerSchoolExtensions()
    {
      var client = GetHttpClient();
      // Prepares the import definition before AddDefaultValue is used further down.
      _importRule.ImpRuleDefinition.InitializeImport(false);

      string strQuery = @"ws/v1/district?";
      MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
      HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
      RecordImporter.Entities.PowerSchool.PowerSchoolDistrictDetail details = null;
      if (response.IsSuccessStatusCode)
      {
        string responseString = await response.Content.ReadAsStringAsync();
        MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + responseString);
        var container = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolDistrictContainer>(responseString);
        if (container != null)
        {
          // Kept so its name can serve as the Organization default below; it stays null if the
          // container has no district.
          details = container.district;

          // Only page 1 at five per page, so at most five schools are sampled.
          strQuery = $"ws/v1/district/school?pagesize=5&page=1";
          MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
          response = await client.GetAsync(strQuery).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
          {
            responseString = await response.Content.ReadAsStringAsync();
            MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + responseString);
            var schools = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolSchoolContainer>(responseString);
            if (schools != null)
            {
              if (schools.schools.school == null)
              {
                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
              }
              else 
              { 
                foreach (RecordImporter.Entities.PowerSchool.PowerSchoolSchoolDetail school in schools.schools.school)
                {
                  // The q filter keeps only active enrollments, and the expansions list asks for
                  // nested blocks that the converter below flattens into columns.
                  strQuery = $@"ws/v1/school/" + school.id + @"/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                  MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                  response = await client.GetAsync(strQuery).ConfigureAwait(false);
                  if (response.IsSuccessStatusCode)
                  {
                    responseString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + responseString, MqEventLog.EventLogLevel.Details);
                    var studentcontainer = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolStudentContainer>(responseString);
                    if (studentcontainer != null)
                    {
                      List<RecordImporter.Entities.PowerSchool.PowerSchoolStudentDetail> students = studentcontainer.students.student;
                      if (students == null)
                      {
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
                      }
                      else
                      {
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");
                        ImportToDataTableConverter conv = new ImportToDataTableConverter(null);
                        // Nested objects from the expansions become their own columns instead of
                        // being skipped.
                        conv.ConvertPropertiesInLowerLevels = true;
                        var dataTable = conv.Convert(students, _importRule.ImpRuleDefinition);
                        if (details != null)
                        { 
                          // Here the Organization default is the district name, whereas
                          // ImportStudents and ImportStaff pass the numeric district ID.
                          _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, details.name);
                        }
                        _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Students).ToString());

                        await AddExtensionData(dataTable, UserAccount.CategoryEnum.Students);
                        var studentConverter = new PowerSchoolDataConverter();
                        studentConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);
                        // Logs only the columns that have a mapping, each with its field caption,
                        // so a tester can check what each PowerSchool column would become.
                        LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.Users));
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      // Reached whenever no exception is thrown, including after a failed response, so the session
      // is closed at the end of the test whether or not any data came back.
      _session.CloseSession();

    }

    /// <summary>
    /// Logs how many students each school has, optionally filtered by conditionsQuery, plus a
    /// district total. Only the first page of 100 schools is used. Students are counted page by
    /// page until a page's student list is null; for example, 230 students give pages of 100, 100
    /// and 30, then an empty page 4, for a total of 230.
    /// </summary>
    public async Task GetStudentCount(string conditionsQuery)
    {
      string logResults = "";
      int districtCount = 0;
      var client = GetHttpClient();

      string strQuery = @"ws/v1/district?";
      MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
      HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
      if (response.IsSuccessStatusCode)
      {
        string responseString = await response.Content.ReadAsStringAsync();
        MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + responseString, MqEventLog.EventLogLevel.Details);
        var container = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolDistrictContainer>(responseString);
        if (container != null)
        {
          // Single request for up to 100 schools; schools beyond the first page are not counted.
          strQuery = "ws/v1/district/school?pagesize=100&page=1";
          MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
          response = await client.GetAsync(strQuery).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
          {
            responseString = await response.Content.ReadAsStringAsync();
            MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + responseString, MqEventLog.EventLogLevel.Details);
            var schools = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolSchoolContainer>(responseString);
            if (schools != null)
            {
              if (schools.schools.school == null)
              {
                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
              }
              else
              {
                int schoolCount = 0;
                foreach (RecordImporter.Entities.PowerSchool.PowerSchoolSchoolDetail school in schools.schools.school)
                {
                  int countPerSchool = 0;
                  // Reset for each school so that paging starts again at page 1.
                  int intCurrentPage = 0;
                  bool boolMoreRecords = true;
                  schoolCount++;

                  MqEventLog.LogInformation("Getting Students for " + school.name);
                  while (boolMoreRecords)
                  {
                    intCurrentPage++;
                    strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
                    if (!string.IsNullOrEmpty(conditionsQuery))
                    {
                      // conditionsQuery is appended exactly as given, so it must already be in the
                      // API's q syntax.
                      strQuery = strQuery + "&q=" + conditionsQuery;
                    }

                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                      responseString = await response.Content.ReadAsStringAsync();
                      MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + responseString, MqEventLog.EventLogLevel.Details);
                      var studentContainer = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolStudentContainer>(responseString);
                      if (studentContainer != null)
                      {
                        List<RecordImporter.Entities.PowerSchool.PowerSchoolStudentDetail> students = studentContainer.students.student;
                        if (students == null)
                        {
                          // A page with no student list ends paging for this school; a non-success
                          // status throws instead, which ends the whole count before CloseSession
                          // runs.
                          boolMoreRecords = false;
                        }
                        else
                        {
                          countPerSchool += students.Count;
                        }
                      }
                    }
                    else
                      throw new Exception(response.StatusCode.ToString());
                  }
                  // Adds one line per school to the summary, numbered in request order, for
                  // example "2) SchoolName = 230".
                  logResults += schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
                  districtCount += countPerSchool;
                }
              }
            }
            // Written once after the loop whenever the schools request succeeded, even when no
            // schools were returned, in which case the total is 0.
            MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
          }
        }
      }
      _session.CloseSession();
    }

    /// <summary>
    /// Writes one log entry per row. For each column whose name matches a mapping's
    /// ExternalFieldName (compared case-insensitively in the current culture), it writes "column
    /// (Caption-FieldID) = value", or "column (FieldID) = value" when the users project lacks that
    /// field. Unmapped columns are left out, and nothing is listed when mappedFields is null.
    /// </summary>
    void LogTestDetails(DataTable dataTable, List<MqCenCore.MappedField> mappedFields, MqCenCore.VNProject usersProject)
    {
      int studentNumber = 1;
      foreach (DataRow row in dataTable.Rows)
      {
        string testResults = "";
        foreach (DataColumn col in row.Table.Columns)
        {
          string colName = col.ColumnName;

          if (mappedFields != null)
          {
            // If several mappings share the column name, the first one in the list is used.
            var fieldMap = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
            if (fieldMap != null)
            {
              string caption = fieldMap.FieldID.ToString();
              if (usersProject.Fields.Exists(fieldMap.FieldID))
              {
                caption = usersProject.Fields.GetField(fieldMap.FieldID).Caption + "-" + fieldMap.FieldID.ToString();
              }
              testResults += (colName + " (" + caption + ") = " + VNDataRow.Get(row, colName) + "\r\n");
            }
          }
        }
        MqEventLog.LogInformation("student " + studentNumber + "\r\n" + testResults);
        studentNumber++;
      }
    }

    /// <summary>
    /// Full import, in this order: initialize the definition, resolve the district, set the
    /// organization, import district staff, page through schools importing staff and students, then
    /// finalize. Everything runs inside one try, so a failed school-page request or any other
    /// exception is logged and FinalizeImport is skipped.
    /// </summary>
    public async Task Import()
    {
      try
      {
        MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff", MqEventLog.EventLogLevel.Details);
        var client = GetHttpClient();

        _importRule.ImpRuleDefinition.InitializeImport(false);

        // Stays null if the district request fails or returns no container; AddDistrict then
        // returns 0.
        PowerSchoolDistrictDetail district = null;
        string strQuery = @"ws/v1/district?";
        MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
        HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
        RecordImporter.Entities.PowerSchool.PowerSchoolDistrictContainer districtContainer = null;
        if (response.IsSuccessStatusCode)
        {
          string responseString = await response.Content.ReadAsStringAsync();
          MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + responseString, MqEventLog.EventLogLevel.Details);
          districtContainer = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolDistrictContainer>(responseString);
          if (districtContainer != null)
          {
            district = districtContainer.district;
          }
        }
        int districtID = AddDistrict(district);
        // Set even when districtID is 0, for example when the district could not be read or
        // created.
        _importRule.ImpRuleDefinition.Organization = new MqCenCore.OrganizationAccount(_session, districtID);

        // import district staff
        if (ShouldImport(UserAccount.CategoryEnum.Staff))
        {
          // A null school makes ImportStaff query school id "0" and log it as the district office;
          // this is gated by the Staff category.
          await ImportStaff(null, _importRule.ImpRuleDefinition, districtID, null);
        }
        else
          MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to", MqEventLog.EventLogLevel.Details);

        // Schools are requested 100 per page until a page's school list is null; a non-success
        // status throws and ends the whole import.
        int intCurrentPage = 0;
        bool boolMoreRecords = true;

        while (boolMoreRecords)
        {
          intCurrentPage++;
          string strSchoolsQuery = $@"ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
          MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strSchoolsQuery, MqEventLog.EventLogLevel.Details);
          response = await client.GetAsync(strSchoolsQuery).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
          {
            string responseString = await response.Content.ReadAsStringAsync();
            MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + responseString, MqEventLog.EventLogLevel.Details);
            var schools = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolSchoolContainer>(responseString);
            if (schools != null)
            {
              if (schools.schools.school == null)
              {
                boolMoreRecords = false;
              }
              else
              {
                MqEventLog.LogInformation("PowerSchoolImporter.Import got" + schools.schools.school.Count + "schools", MqEventLog.EventLogLevel.Details);

                foreach (RecordImporter.Entities.PowerSchool.PowerSchoolSchoolDetail school in schools.schools.school)
                {
                  // add the school's location
                  VNLocation schoolLocation = AddLocation(school);

                  // import staff for the domain
                  if (ShouldImport(UserAccount.CategoryEnum.Teacher))
                  {
                    // The Teacher category checks the same "Staff" setting that gates district
                    // staff, so one setting turns on both; see ShouldImport.
                    await ImportStaff(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                  }
                  else
                    MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.Details);

                  // import students
                  if (ShouldImport(UserAccount.CategoryEnum.Students))
                  {
                    // schoolLocation can be null if no location was found or created, and
                    // ImportStudents passes it on to the converter as is.
                    await ImportStudents(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                  }
                  else
                    MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.Details);
                }
              }
            }
          }
          else
            throw new Exception(response.StatusCode.ToString());
        }
        // Still reached when individual staff or student imports fail, because those methods catch
        // and log their own exceptions.
        _importRule.ImpRuleDefinition.FinalizeImport((int)ResultType.OK);
        MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff, MqEventLog.EventLogLevel.Details);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }


    /// <summary>
    /// Returns the organization ID for the district. The lookup order is: match on the district
    /// uuid, then match on its name, then the Organization set in the PowerSchool configuration
    /// record, and only then create a new organization. It returns 0 when district is null or an
    /// exception is thrown, so callers must treat 0 as no organization.
    /// </summary>
    int AddDistrict(PowerSchoolDistrictDetail district)
    {
      int districtID = 0;
      try
      {
        if (district != null)
        {
          OrganizationCollection coll = new OrganizationCollection(_session);

          // search by external ID first
          if (!String.IsNullOrEmpty(district.uuid))
          {
            // Skipped when uuid is empty, in which case matching starts with the name.
            OrganizationAccount org = coll.FindWithExternalID_Powerschool(district.uuid);
            if (org != null)
              districtID = org.ID;
          }

          // A match on external ID skips the name search, the configuration fallback and creation.
          if (districtID <= 0)
          {
            // search by name
            if (coll.Exists(district.name))
            {
              districtID = coll.Get(district.name).ID;
            }
            else
            {
              // we didn't find by external ID or name, so now check the config setting
              ConfigurationItem settings = new MqCenCore.ConfigurationItem(_session);
              settings.ID = (int)MqCenCore.ConfigurationItem.RecordIDs.PowerSchool;
              // A configured value is used only when it is positive; 0 or less falls through to
              // creating a new organization.
              int orgId = settings.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
              if (orgId > 0)
              {
                districtID = orgId;
              }
            }

            // add the organization entry
            if (districtID <= 0)
            {
              // Built from the district uuid and name only; the ID returned by Create becomes the
              // result.
              UserAccountBase orgBase = new UserAccountBase();
              orgBase.ExternalID_PowerSchool = district.uuid;
              orgBase.Name = district.name;
              districtID = coll.Create(orgBase);
            }
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return districtID;
    }

    /// <summary>
    /// Finds the location named after the school or builds one. If FindMatchOrCreateInLevel finds
    /// nothing and the school has a physical address, it adds a country, a city and a school
    /// location, each parented to the one before. It returns null when nothing matches and there is
    /// no physical address, or on any exception.
    /// </summary>
    VNLocation AddLocation(PowerSchoolSchoolDetail school)
    {
      VNLocation schoolLocation = null;
      try
      {
        // look for the location
        Field locField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
        MqEventLog.LogInformation("looking for location " + school.name, MqEventLog.EventLogLevel.Details);
        // The final false argument is passed as given; a null result is what triggers the manual
        // creation below.
        VNLocation parentSearchLocation = _session.Locations.FindMatchOrCreateInLevel(school.name, null, locField, false);
        if (parentSearchLocation == null)
        {
          MqEventLog.LogInformation("location not found, so create one", MqEventLog.EventLogLevel.Details);
          if (school.addresses != null)
          {
            if (school.addresses.physical != null)
            {
              // Always "USA", whatever the school's address says; see DefaultCountry.
              string country = DefaultCountry();

              // add country
              VNLocation countryLoc = new VNLocation(_session);
              countryLoc.ShortName = country;
              countryLoc.Level = VNLocation.LevelEnum.Country;
              countryLoc.Status = Role.Status.Active;
              // Parent 0 makes the country a top-level location. This method adds new country and
              // city entries on every creation and does not look for existing ones.
              countryLoc.SetParentID(0);
              int countryID = countryLoc.Add();

              // add city
              VNLocation cityLoc = new VNLocation(_session);
              cityLoc.ShortName = school.addresses.physical.city;
              cityLoc.Level = VNLocation.LevelEnum.City;
              cityLoc.Country = country;
              cityLoc.Status = Role.Status.Active;
              cityLoc.SetParentID(countryID);
              int cityID = cityLoc.Add();

              // add the school
              VNLocation newSchoolLoc = new VNLocation(_session);
              newSchoolLoc.ShortName = school.name;
              newSchoolLoc.Level = VNLocation.LevelEnum.School;
              newSchoolLoc.Country = country;
              newSchoolLoc.City = school.addresses.physical.city;
              newSchoolLoc.Status = Role.Status.Active;
              newSchoolLoc.SetParentID(cityID);
              int newSchoolID = newSchoolLoc.Add();

              // Reloaded from the session only when Add returned a positive ID; otherwise the
              // result stays null.
              if (newSchoolID > 0)
                schoolLocation = _session.Locations.Get(newSchoolID);
            }
          }
        }
        else
        {
          MqEventLog.LogInformation("Found location " + parentSearchLocation.ID, MqEventLog.EventLogLevel.Details);
          schoolLocation = parentSearchLocation;
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return schoolLocation;
    }

    /// <summary>
    /// Fixed country value used for the country, city and school locations that AddLocation
    /// creates.
    /// </summary>
    public static string DefaultCountry()
    {
      string defaultCountry = "USA";
      return defaultCountry;
    }

    /// <summary>
    /// Imports a school's active students in pages of 100 until a page's student list is null. Each
    /// page is flattened, given Organization and Category defaults, filled with extension fields,
    /// converted with the school location and imported into the Students group. Any failure is
    /// logged and ends the method, so SetLastRunData and the total update are skipped while pages
    /// already imported stay imported.
    /// </summary>
    async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
    {
      try
      {
        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students", MqEventLog.EventLogLevel.Details);
        // Clears the rule's state before this school's batches so that data from the previous
        // school or staff run does not carry over.
        _importRule.Reset();
        var client = GetHttpClient();

        int studentCount = 0;
        int intCurrentPage = 0;
        bool boolMoreRecords = true;

        MqEventLog.LogInformation("Getting Students for " + school.name, MqEventLog.EventLogLevel.Details);
        while (boolMoreRecords)
        {
          intCurrentPage++;
          // Same active-enrollment filter and expansions as the test run, but in full pages of
          // 100.
          string strQuery = $@"ws/v1/school/" + school.id + @"/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + @"&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";

          MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
          HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
          {
            string responseString = await response.Content.ReadAsStringAsync();
            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + responseString, MqEventLog.EventLogLevel.Details);
            var container = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolStudentContainer>(responseString);
            if (container != null)
            {
              List<RecordImporter.Entities.PowerSchool.PowerSchoolStudentDetail> students = container.students.student;
              if (students == null)
              {
                boolMoreRecords = false;
              }
              else
              {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students", MqEventLog.EventLogLevel.Details);
                // Overwritten on every page, so it holds the size of the last page and not a
                // running total.
                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                ImportToDataTableConverter conv = new ImportToDataTableConverter(null);
                conv.ConvertPropertiesInLowerLevels = true;
                var dataTable = conv.Convert(students, _importRule.ImpRuleDefinition);
                // With districtID 0 no Organization default is added for these rows.
                if (districtID > 0)
                {
                  _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                }
                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Students).ToString());

                // add the extension data
                await AddExtensionData(dataTable, UserAccount.CategoryEnum.Students);

                var studentConverter = new PowerSchoolDataConverter();
                // Students get their location through the converter argument, while ImportStaff
                // passes null here and sets Location as a default value instead.
                studentConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);
                _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Students.Name });
                studentCount += students.Count;
              }
            }
          }
          else
            throw new Exception(response.StatusCode.ToString());
        }
        // importRule is the definition object passed in by Import, so this records success on the
        // same rule that _importRule wraps.
        importRule.SetLastRunData((int)ResultType.OK);
        _totalStudents += studentCount;

        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents found " + studentCount + " students at " + school.name, MqEventLog.EventLogLevel.Details);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Imports staff for one school, or for the district office when school is null, in pages of
    /// 100 until a page's staff list is null. Each page is given Organization, Location (when
    /// known) and Staff category defaults, converted, and imported into the Teachers group. Errors
    /// are logged and end the method before SetLastRunData and the total update.
    /// </summary>
    async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
    {
      try
      {
        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff", MqEventLog.EventLogLevel.Details);
        _importRule.Reset();
        var client = GetHttpClient();
        int staffCount = 0;
        int intCurrentPage = 0;
        bool boolMoreRecords = true;

        // Defaults used for district-level staff, giving the path ws/v1/school/0/staff.
        string schoolID = "0";
        string schoolName = "district office";
        if (school != null)
        {
          schoolID = school.id;
          schoolName = school.name;
        }

        MqEventLog.LogInformation("Getting Staff for " + schoolName, MqEventLog.EventLogLevel.Details);
        while (boolMoreRecords)
        {
          intCurrentPage++;
          string strQuery = $"ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";

          MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
          HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
          {
            string responseString = await response.Content.ReadAsStringAsync();
            MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + responseString, MqEventLog.EventLogLevel.Details);
            var container = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolStaffContainer>(responseString);
            if (container != null)
            {
              List<RecordImporter.Entities.PowerSchool.PowerSchoolStaffDetail> staffList = container.staffs.staff;
              if (staffList == null)
              {
                boolMoreRecords = false;
              }
              else
              {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + staffList.Count + "staffs", MqEventLog.EventLogLevel.Details);
                _importRule.ImpRuleDefinition.TotalProcessed = staffList.Count;
                ImportToDataTableConverter conv = new ImportToDataTableConverter(null);
                conv.ConvertPropertiesInLowerLevels = true;
                var dataTable = conv.Convert(staffList, _importRule.ImpRuleDefinition);
                if (districtID > 0)
                {
                  _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                }
                if (schoolLocation != null)
                {
                  // The Location default is the school's resolved full name, which is only
                  // available when AddLocation returned a location.
                  _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
                }
                // Both district and school staff get the Staff category, even though the
                // per-school call is gated by the Teacher category.
                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Staff).ToString());
                var staffConverter = new PowerSchoolDataConverter();
                staffConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);
                // Every staff member, including district-office staff, is imported into the
                // Teachers group.
                _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
                staffCount += staffList.Count;
              }
            }
          }
          else
            throw new Exception(response.StatusCode.ToString());
        }
        importRule.SetLastRunData((int)ResultType.OK);
        _totalStaff += staffCount;

        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff found " + staffCount + " staff at " + schoolName, MqEventLog.EventLogLevel.Details);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Only student tables are handled; any other category returns without changes. It adds one
    /// column per EXT. mapping, finds the column mapped to the PowerSchool external ID field, and
    /// for each row with a numeric ID awaits a separate per-student request, one after another. A
    /// page of 100 students can therefore cost up to 100 extra calls.
    /// </summary>
    async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
    {
      try
      {
        string extensions = "";

        if (type == UserAccount.CategoryEnum.Students)
        {
          extensions = GetExtensionsFromMappings();
          MqEventLog.LogInformation("AddExtensionData extensions=" + extensions, MqEventLog.EventLogLevel.Details);
          if (!string.IsNullOrEmpty(extensions))
          {
            // The columns are added before values are looked up, so rows skipped below keep these
            // columns empty.
            AddExtensionMappingColumnsToTable(dataTable);
            var mappings = _importRule.ImpRuleDefinition.MappedFields;
            // Without a mapping for the PowerSchool ID field, the extension columns stay empty for
            // every row.
            var mapping = mappings.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
            if (mapping != null)
            {
              foreach (DataRow row in dataTable.Rows)
              {
                string id = MqCenUtils.IfNull(row[mapping.ExternalFieldName]);
                // Rows with an empty or non-numeric ID make no request.
                if (id != "" && MqCenUtils.IsNumeric(id))
                {
                  await FillStudentExtensions(MqCenUtils.IfNullL(id), row, extensions);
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

    /// <summary>
    /// Builds a comma list of the distinct extension table names used by the mappings; for example,
    /// EXT.a.x, EXT.a.y and EXT.b.z give "a,b". The result is cached on the first call, including
    /// an empty result, so mappings changed later on the same instance are not picked up.
    /// </summary>
    string GetExtensionsFromMappings()
    {
      string extensions = "";
      try
      {
        if (!_extensionsRetreived)
        {
          List<string> exts = new List<string>();
          foreach (var mapping in _importRule.ImpRuleDefinition.MappedFields)
          {
            // StartsWith here is a case-sensitive, culture-sensitive match, so "ext." does not
            // count as an extension mapping.
            if (mapping.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
            {
              string extName = "";
              string[] name = mapping.ExternalFieldName.Split('.');
              // A bare "EXT." splits into "EXT" and an empty string, which passes this check but
              // is dropped by the empty-name test below.
              if (name.Length >= 2)
              {
                extName = name[1];
                if (!string.IsNullOrEmpty(extName))
                {
                  // Keeps the first-seen order and drops repeats, so a table with several fields
                  // is requested only once.
                  if (!exts.Exists(x => x == extName))
                  {
                    MqEventLog.LogInformation("Adding extension " + extName, MqEventLog.EventLogLevel.Details);
                    exts.Add(extName);
                  }
                }
              }
            }
          }
          if (exts.Count > 0)
          {
            extensions = string.Join(",", exts);
          }
          // Written even when exts is empty, which caches "" and returns it on every later call.
          _extensions = extensions;
          _extensionsRetreived = true;
        }
        MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions, MqEventLog.EventLogLevel.Details);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return _extensions;
    }

    /// <summary>
    /// Adds one string column per EXT. mapping, named by the full external name such as EXT.a.x, so
    /// FillStudentExtensions can write to row[mapping.ExternalFieldName]. Columns already in the
    /// table are kept as they are.
    /// </summary>
    void AddExtensionMappingColumnsToTable(DataTable dataTable)
    {
      try
      {
        foreach (var mapping in _importRule.ImpRuleDefinition.MappedFields)
        {
          if (mapping.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
          {
            // only add it if it isn't already there
            if (!dataTable.Columns.Contains(mapping.ExternalFieldName))
            {
              MqEventLog.LogInformation("Adding extension column " + mapping.ExternalFieldName, MqEventLog.EventLogLevel.Details);
              var col = new DataColumn(mapping.ExternalFieldName);
              col.DataType = typeof(string);
              dataTable.Columns.Add(col);
            }
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Fetches one student with the given extension tables and copies matching values into the row.
    /// A mapping EXT.a.x is filled when the response's table extension is named "a" and holds a
    /// field "x"; for example, x = 5 sets row["EXT.a.x"] to "5". A non-success response leaves the
    /// row unchanged without logging anything.
    /// </summary>
    async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
    {
      try
      {
        // Builds a new client for each student, so one is created per row that has an ID.
        var client = GetHttpClient();

        string strQuery = $"ws/v1/student/" + studentID + "?extensions=" + extensions;
        MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery, MqEventLog.EventLogLevel.Details);
        HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
          string responseString = await response.Content.ReadAsStringAsync();
          MqEventLog.LogInformation("studentStringWithExtensions=" + responseString, MqEventLog.EventLogLevel.Details);
          var container = JsonConvert.DeserializeObject<RecordImporter.Entities.PowerSchool.PowerSchoolStudentExt>(responseString);
          if (container != null)
          {
            // Each level of the extension data is checked for null, so a student without extension
            // data leaves the row unchanged.
            if (container.student._extension_data != null)
            {
              if (container.student._extension_data._table_extension != null)
              {
                if (container.student._extension_data._table_extension._field != null)
                { 
                  foreach (var mapping in _importRule.ImpRuleDefinition.MappedFields)
                  {
                    if (mapping.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                    {
                      string[] name = mapping.ExternalFieldName.Split('.');
                      if (name.Length >= 2)
                      {
                        // The response model holds a single table extension, so only mappings for
                        // that table's name are filled. The name comparison is case-sensitive.
                        if (string.Compare(name[1], container.student._extension_data._table_extension.name) == 0)
                        {
                          foreach (var ext in container.student._extension_data._table_extension._field)
                          { 
                            // Mappings with only a table segment, such as EXT.a, never match
                            // because a third segment is required.
                            if (name.Length >= 3 && string.Compare(name[2], ext.name) == 0)
                            {
                              row[mapping.ExternalFieldName] = ext.value;
                              MqEventLog.LogInformation("Setting field " + mapping.ExternalFieldName + " to " + ext.value + " for student " + studentID, MqEventLog.EventLogLevel.Details);
                            }
                          }
                        }
                      }
                    }
                  }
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

    /// <summary>
    /// Reads the multi-choice TypesToImport_PowerSchool setting from the PowerSchool configuration
    /// record. Students requires the value "Students", and both Teacher and Staff require "Staff".
    /// Any other category, a missing setting, or an exception returns false, which makes Import
    /// skip that group.
    /// </summary>
    bool ShouldImport(UserAccount.CategoryEnum type)
    {
      bool bImport = false;
      try
      {
        // determine if we should import students and/or staff
        var valuesToImport = _session.Settings.GetRecord(MqCenCore.ConfigurationItem.RecordIDs.PowerSchool).GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
        if (valuesToImport != null)
        {
          if (type == UserAccount.CategoryEnum.Students)
          {
            if (valuesToImport.Values.Contains("Students"))
            {
              bImport = true;
            }
          }
          else if ((type == UserAccount.CategoryEnum.Teacher) || (type == UserAccount.CategoryEnum.Staff))
          { 
            if (valuesToImport.Values.Contains("Staff"))
            {
              bImport = true;
            }
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return bImport;
    }

    /// <summary>
    /// Creates a new client on each call, with the rule's ServiceURL as base address, a JSON Accept
    /// header and the bearer token. The relative query strings resolve against that base, so a base
    /// address with a path needs a trailing slash or its last segment is replaced; an empty or
    /// relative ServiceURL makes the Uri constructor throw.
    /// </summary>
    HttpClient GetHttpClient()
      {
      HttpClient client = new HttpClient();
      client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL);
      client.DefaultRequestHeaders.Accept.Clear();
      client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      // TryAddWithoutValidation adds the header without the format checks that a typed header
      // value would get.
      client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));
      return client;
    }

    /// <summary>
    /// Returns the location's ResolveFullName(3) result, or an empty string for a null location;
    /// ImportStaff uses it as the Location default.
    /// </summary>
    public static string GetSchoolFullName(VNLocation schoolLoc)
    {
      string schoolName = "";
      if (schoolLoc != null)
      {
        schoolName = schoolLoc.ResolveFullName(3);
      }
      return schoolName;
    }

  }
}
