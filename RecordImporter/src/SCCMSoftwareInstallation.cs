/*
 * Declares an empty public class that has no members.
 */
namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
    }
}
