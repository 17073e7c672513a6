// Replacement for the missing SyncLib library: the list of files under a folder with their
// sizes and SHA-256 hashes.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SyncLib
{
    public class SyncFile
    {
        /// <summary>Relative to SyncTask.BasePath, with the platform's separator.</summary>
        public string Path { get; set; }
        public long Size { get; set; }
        /// <summary>SHA-256 as lowercase hex.</summary>
        public string Hash { get; set; }
    }

    public class SyncTask
    {
        public string BasePath { get; private set; }
        public SyncFile[] Files { get; private set; }

        /// <summary>
        /// Hashes every file under basePath, subfolders included. progress(bytesDone, bytesTotal)
        /// is called after each chunk read.
        /// </summary>
        public static Task<SyncResult<SyncTask>> GetSyncTask(string basePath, Action<long, long> progress)
        {
            return Task.Run(() =>
            {
                string fullpath = System.IO.Path.GetFullPath(basePath);
                if (!Directory.Exists(fullpath))
                    return SyncResult<SyncTask>.Fail("Folder not found: " + fullpath);

                string current = fullpath;
                try
                {
                    FileInfo[] infos = new DirectoryInfo(fullpath).GetFiles("*", SearchOption.AllDirectories);
                    long total = infos.Sum(f => f.Length), done = 0;
                    var files = new SyncFile[infos.Length];
                    byte[] buf = new byte[1024 * 1024];
                    for (int i = 0; i < infos.Length; i++)
                    {
                        current = infos[i].FullName;
                        using (FileStream fs = File.Open(current, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        {
                            int m;
                            while ((m = fs.Read(buf, 0, buf.Length)) > 0)
                            {
                                hash.AppendData(buf, 0, m);
                                done += m;
                                progress(done, total);
                            }
                            files[i] = new SyncFile
                            {
                                Path = System.IO.Path.GetRelativePath(fullpath, current),
                                Size = fs.Length,
                                Hash = Convert.ToHexStringLower(hash.GetHashAndReset())
                            };
                        }
                    }
                    return SyncResult<SyncTask>.Ok(new SyncTask { BasePath = fullpath, Files = files });
                }
                catch (Exception ex)
                {
                    Debug.DTrace.Log("SyncTask", current + ": " + ex.Message);
                    return SyncResult<SyncTask>.Fail("Cannot read " + current + ": " + ex.Message);
                }
            });
        }
    }
}
