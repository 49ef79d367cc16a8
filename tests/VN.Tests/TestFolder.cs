using System;
using System.IO;

namespace VN.Tests
{
    /// <summary>
    /// A new empty folder under the system's temporary folder.
    /// </summary>
    public static class TestFolder
    {
        public static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vn-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
