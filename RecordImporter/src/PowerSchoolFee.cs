/*
 * Holds a PowerSchool fee's IDs; CreateInPS always returns 1.
 */
namespace RecordImporter
{
    class PowerSchoolFee
    {
        public int ID;
        public int SchoolID;
        public int StudentID;

        public int CreateInPS()
        {
            return 1;
        }
    }
}
