// Stand-in for the store's server: turns one build folder of the data (builds/<project>/<build>/)
// into what the store's build service hands out: the build's manifest, a full zip package, an
// incremental zip package from the previous build, and the loose files for single-file restores.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Ionic.Zip;

namespace StoreServer
{
    // The launcher's Launcher.FileForPatch, as it reads it from the manifest JSON.
    public class FileEntry
    {
        public string Filename { get; set; }
        public string CRC { get; set; }
        public long Size { get; set; }
        public string Status { get; set; }
        public bool Flags { get; set; }
    }

    public class Build
    {
        public int Id { get; }
        public int PreviousId { get; }
        public string Folder { get; }
        public List<FileEntry> Manifest { get; }   // every file of the build; Status New/Changed/Unchanged against the previous build
        public List<FileEntry> Patch { get; }      // the incremental package's list: New, Changed and Deleted files
        public long FullSize { get; }
        public string FullCrc { get; }
        public long IncSize { get; }
        public string IncCrc { get; }

        public Build(int id, string folder, Build previous, string cdnFolder)
        {
            Id = id;
            Folder = folder;
            PreviousId = previous?.Id ?? 0;
            var old = previous?.Manifest.ToDictionary(f => f.Filename) ?? new Dictionary<string, FileEntry>();
            Manifest = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(path => new FileEntry
                {
                    Filename = path.Substring(folder.Length).TrimStart('/', '\\').Replace('\\', '/'),
                    CRC = Sha256(path),
                    Size = new FileInfo(path).Length
                })
                .OrderBy(f => f.Filename, StringComparer.Ordinal).ToList();
            foreach (var f in Manifest)
                f.Status = !old.TryGetValue(f.Filename, out var o) ? "New" : o.CRC != f.CRC ? "Changed" : "Unchanged";

            var output = Path.Combine(cdnFolder, id.ToString());
            Directory.CreateDirectory(output);
            var full = Path.Combine(output, "full.zip");
            Zip(full, Manifest);
            FullSize = new FileInfo(full).Length;
            FullCrc = Sha256(full);
            if (previous == null)
                return;

            Patch = Manifest.Where(f => f.Status != "Unchanged")
                .Concat(previous.Manifest.Where(f => Manifest.All(n => n.Filename != f.Filename))
                    .Select(f => new FileEntry { Filename = f.Filename, CRC = f.CRC, Size = f.Size, Status = "Deleted" }))
                .ToList();
            var inc = Path.Combine(output, $"inc_{PreviousId}.zip");
            Zip(inc, Patch.Where(f => f.Status != "Deleted"));
            IncSize = new FileInfo(inc).Length;
            IncCrc = Sha256(inc);
        }

        // Files sit at the zip's root under their relative paths: the launcher extracts the
        // archive straight into the game folder.
        void Zip(string path, IEnumerable<FileEntry> files)
        {
            using (var zip = new ZipFile())
            {
                foreach (var f in files)
                    zip.AddFile(Path.Combine(Folder, f.Filename), Path.GetDirectoryName(f.Filename));
                zip.Save(path);
            }
        }

        // Lower-case hex SHA-256, the form the launcher compares CRCs in.
        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
