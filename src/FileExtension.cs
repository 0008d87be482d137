/*
 * String extensions that write a file while keeping its previous copy and that make sure a path is
 * a directory.
 */
using System.IO;
using System.Text;

namespace Launcher
{
    public static class FileExtension
    {
        /// <summary>
        /// The old file becomes path + ".backup", replacing an older backup, so a failed write
        /// still leaves the previous text there.
        /// </summary>
        public static void WriteAllTextWithBackup(this string path, string content)
        {
            string backupPath = path + ".backup";
            if (File.Exists(path))
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
                File.Move(path, backupPath);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            using (FileStream fileStream = File.Create(path, 4096, FileOptions.WriteThrough))
                fileStream.Write(bytes, 0, bytes.Length);
        }

        public static void ForceCreateDirectory(this string directory)
        {
            // A plain file with this name is deleted, since a directory cannot be created over it.
            if (File.Exists(directory))
                File.Delete(directory);
            if (Directory.Exists(directory))
                return;
            Directory.CreateDirectory(directory);
        }
    }
}
