/*
 * Plain data classes shaped like the nested JSON answers: each container wraps a list class, which
 * in turn wraps the detail items. They hold no logic and every property is a settable
 * auto-property. A key missing from the JSON leaves its property null, or 0 for the int IDs.
 */
using System.Collections.Generic;

// The answers of the OneRoster and PowerSchool services, bound by Json.NET with the members' names
// as the JSON keys. The properties of a student or staff member become the columns of the rows
// that are imported ("name.first_name", ...), which a rule's mappings name.
namespace RecordImporter.Entities.OneRoster
{
    /// <summary>
    /// The schools answer nests the school list under orgs.
    /// </summary>
    public class OneRosterSchoolContainer
    {
        public OneRosterSchools orgs { get; set; }
    }

    public class OneRosterSchools
    {
        public List<OneRosterSchoolDetail> school { get; set; }
    }

    public class OneRosterSchoolDetail
    {
        public string sourceId { get; set; }
        public string name { get; set; }
        public OneRosterSchoolMetadata metadata { get; set; }
    }

    public class OneRosterSchoolMetadata
    {
        public string city { get; set; }
    }

    /// <summary>
    /// Students and staff both arrive under a users key, differ only in the name of the inner list,
    /// and share OneRosterUserDetail.
    /// </summary>
    public class OneRosterStudentContainer
    {
        public OneRosterStudents users { get; set; }
    }

    public class OneRosterStudents
    {
        public List<OneRosterUserDetail> student { get; set; }
    }

    public class OneRosterStaffContainer
    {
        public OneRosterStaff users { get; set; }
    }

    public class OneRosterStaff
    {
        public List<OneRosterUserDetail> staff { get; set; }
    }

    /// <summary>
    /// A student or a teacher.
    /// </summary>
    public class OneRosterUserDetail
    {
        public string sourcedId { get; set; }
        public string status { get; set; }
        public string username { get; set; }
        public string givenName { get; set; }
        public string familyName { get; set; }
        public string middleName { get; set; }
        public string role { get; set; }
        public string identifier { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        /// <summary>
        /// Grades arrive as a JSON array of strings.
        /// </summary>
        public List<string> grades { get; set; }
    }
}

namespace RecordImporter.Entities.PowerSchool
{
    public class PowerSchoolDistrictContainer
    {
        /// <summary>
        /// The district answer holds one district object, not a list.
        /// </summary>
        public PowerSchoolDistrictDetail district { get; set; }
    }

    public class PowerSchoolDistrictDetail
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }

    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchools schools { get; set; }
    }

    public class PowerSchoolSchools
    {
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Only the physical address is bound; other keys in the addresses object are ignored.
        /// </summary>
        public PowerSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolAddresses
    {
        public PowerSchoolAddress physical { get; set; }
    }

    public class PowerSchoolAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state_province { get; set; }
        public string postal_code { get; set; }
    }

    /// <summary>
    /// Students and staff share this class, so both give the name.first_name, name.middle_name and
    /// name.last_name columns.
    /// </summary>
    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }
    }

    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudents students { get; set; }
    }

    public class PowerSchoolStudents
    {
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    public class PowerSchoolStudentDetail
    {
        /// <summary>
        /// id binds as a number, while local_id stays text.
        /// </summary>
        public int id { get; set; }
        public string local_id { get; set; }
        public string student_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolDemographics demographics { get; set; }
        public PowerSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
        public PowerSchoolScheduleSetup schedule_setup { get; set; }
    }

    public class PowerSchoolDemographics
    {
        public string gender { get; set; }
        /// <summary>
        /// Dates are kept as the text the service sends; nothing here parses them.
        /// </summary>
        public string birth_date { get; set; }
    }

    public class PowerSchoolEnrollment
    {
        public string school_id { get; set; }
        public string grade_level { get; set; }
        public string enroll_status { get; set; }
        public string entry_date { get; set; }
    }

    public class PowerSchoolContactInfo
    {
        public string email { get; set; }
    }

    public class PowerSchoolScheduleSetup
    {
        public string home_room { get; set; }
    }

    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffs staffs { get; set; }
    }

    public class PowerSchoolStaffs
    {
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    public class PowerSchoolStaffDetail
    {
        public int id { get; set; }
        public string local_id { get; set; }
        /// <summary>
        /// A staff member can carry both an admin and a teacher user name.
        /// </summary>
        public string admin_username { get; set; }
        public string teacher_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolEmails emails { get; set; }
        public PowerSchoolSchoolAffiliations school_affiliations { get; set; }
    }

    public class PowerSchoolEmails
    {
        public string work_email { get; set; }
    }

    public class PowerSchoolSchoolAffiliations
    {
        /// <summary>
        /// One staff member can be affiliated with several schools, each with its own type and
        /// status.
        /// </summary>
        public List<PowerSchoolSchoolAffiliation> school_affiliation { get; set; }
    }

    public class PowerSchoolSchoolAffiliation
    {
        public string school_id { get; set; }
        public string type { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// A student with the values of one table of extension fields.
    /// </summary>
    public class PowerSchoolStudentExt
    {
        /// <summary>
        /// The leading underscores in _extension_data, _table_extension and _field match the keys
        /// of the extension answer, which holds one table and its list of name and value pairs.
        /// </summary>
        public PowerSchoolStudentExtStudent student { get; set; }
    }

    public class PowerSchoolStudentExtStudent
    {
        public PowerSchoolExtensionData _extension_data { get; set; }
    }

    public class PowerSchoolExtensionData
    {
        public PowerSchoolTableExtension _table_extension { get; set; }
    }

    public class PowerSchoolTableExtension
    {
        public string name { get; set; }
        public List<PowerSchoolExtensionField> _field { get; set; }
    }

    public class PowerSchoolExtensionField
    {
        public string name { get; set; }
        /// <summary>
        /// Extension values arrive as text, so numbers and dates in them are strings too.
        /// </summary>
        public string value { get; set; }
    }
}
