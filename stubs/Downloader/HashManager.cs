// Stand-in for the maker's download library (namespace Downloader): file hashing with progress.
// Hashes are lower-case hex everywhere.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Downloader
{
    public class HashingProgress
    {
        public long Size { get; set; }
        public long Position { get; set; }
        public double Percent => Size > 0 ? Position * 100d / Size : 0;
    }

    public static class HashManager
    {
        // Progress is reported every 8 MB and at the end.
        public static async Task<string> CalcFileHashAsync(HashAlgorithm algo, string path, IProgress<HashingProgress> progress = null)
        {
            algo.Initialize();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true))
            {
                var buffer = new byte[1 << 20];
                long position = 0, reported = 0;
                int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    algo.TransformBlock(buffer, 0, n, null, 0);
                    position += n;
                    if (progress != null && (position - reported >= 8 << 20 || position == stream.Length))
                    {
                        progress.Report(new HashingProgress { Size = stream.Length, Position = position });
                        reported = position;
                    }
                }
                algo.TransformFinalBlock(buffer, 0, 0);
            }
            return string.Concat(algo.Hash.Select(b => b.ToString("x2")));
        }
    }
}
