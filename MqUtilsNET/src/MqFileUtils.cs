using System;
using System.IO;
using System.Linq;

namespace MqUtilsNET
{
    public static class MqFileUtils
    {
        /// <summary>
        /// Copies the file aside and returns the path of the copy.
        /// </summary>
        public static string TmpFile(string path)
        {
            string tmp = path + ".tmp";
            File.Copy(path, tmp, true);
            return tmp;
        }

        /// <summary>
        /// Puts the copy made by TmpFile back in place of the file.
        /// </summary>
        public static void UnTmpFile(string path, string tmp)
        {
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }

        /// <summary>
        /// Keeps the file as &lt;name&gt;_&lt;time&gt;.bak in the same folder, moving it unless
        /// keepOriginal is set.
        /// </summary>
        public static void Backup(string path, bool keepOriginal)
        {
            string bak = Path.Combine(Path.GetDirectoryName(path),
                Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".bak");
            if (keepOriginal)
                File.Copy(path, bak);
            else
                File.Move(path, bak);
        }

        /// <summary>
        /// The newest file in the folder whose name starts with baseName and has the extension,
        /// other than exclude; null when there is none.
        /// </summary>
        public static FileInfo GetMostRecentFile(string folder, string baseName, string extension, string exclude)
        {
            string excluded = exclude == null ? null : Path.GetFullPath(exclude);
            return new DirectoryInfo(folder).GetFiles(baseName + "*." + extension)
                .Where(f => f.FullName != excluded)
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();
        }
    }
}
