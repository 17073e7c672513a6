// Replacement for the missing SyncLib library: brings a folder in line with the update server's
// list by downloading what differs into a temporary folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using SyncLib.Debug;

namespace SyncLib
{
    public enum SyncCompletionTaskType
    {
        Copy = 0,
        Delete = 1
    }

    public class SyncCompletionTaskItem
    {
        public SyncCompletionTaskType Type { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
    }

    public static class Synchronizer
    {
        private static HttpClient client;

        public class SyncServerSettings
        {
            internal readonly Action<long, long> Progress;
            internal readonly Action<int, int> FileProgress;

            public SyncServerSettings(Action<long, long> progress, Action<int, int> fileProgress)
            {
                Progress = progress;
                FileProgress = fileProgress;
            }

            public Action<string> Log { get; set; }
            public Func<string, bool> AskForRetry { get; set; }
        }

        public static void Init()
        {
            client = new HttpClient();
        }

        public static string GetDebugLog() => DTrace.Text;

        public static async Task<SyncResult<SyncCompletionTaskItem[]>> SyncFromServer(SyncAPI api, SyncTask syncTask, string tmppath, SyncServerSettings settings, CancellationToken token)
        {
            try
            {
                // The list is what publishing writes to hashes.json: [{path, size, hash}], paths with "/".
                SyncFile[] list = await Request(settings, "GET " + api.ListUrl, token, async () =>
                    JsonSerializer.Deserialize<SyncFile[]>(await client.GetStringAsync(api.ListUrl, token), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                string LocalPath(SyncFile t) => t.Path.Replace('/', Path.DirectorySeparatorChar);
                var local = syncTask.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
                var remote = list.Select(LocalPath).ToHashSet(StringComparer.Ordinal);
                var wanted = list.Where(t => !local.TryGetValue(LocalPath(t), out SyncFile f)
                    || !string.Equals(f.Hash, t.Hash, StringComparison.OrdinalIgnoreCase)).ToArray();

                var items = new List<SyncCompletionTaskItem>();
                long total = wanted.Sum(t => t.Size), done = 0;
                settings.FileProgress(0, wanted.Length);
                for (int i = 0; i < wanted.Length; i++)
                {
                    string path = wanted[i].Path;
                    string rel = LocalPath(wanted[i]);
                    string url = api.FileUrl(path);
                    string outputpath = Path.Combine(tmppath, rel);
                    long before = done;
                    await Request(settings, "GET " + url, token, async () =>
                    {
                        done = before;
                        Directory.CreateDirectory(Path.GetDirectoryName(outputpath));
                        using (Stream response = await client.GetStreamAsync(url, token))
                        using (GZipStream gzip = new GZipStream(response, CompressionMode.Decompress))
                        using (FileStream fs = File.Open(outputpath, FileMode.Create, FileAccess.Write, FileShare.None))
                        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        {
                            byte[] buf = new byte[81920];
                            int m;
                            while ((m = await gzip.ReadAsync(buf, 0, buf.Length, token)) > 0)
                            {
                                await fs.WriteAsync(buf, 0, m, token);
                                hash.AppendData(buf, 0, m);
                                done += m;
                                settings.Progress(done, total);
                            }
                            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), wanted[i].Hash, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Hash mismatch for " + path);
                        }
                        return true;
                    });
                    settings.Log("Downloaded " + path);
                    settings.FileProgress(i + 1, wanted.Length);
                    items.Add(new SyncCompletionTaskItem { Type = SyncCompletionTaskType.Copy, SourcePath = outputpath, DestinationPath = Path.Combine(syncTask.BasePath, rel) });
                }
                items.AddRange(syncTask.Files.Where(f => !remote.Contains(f.Path)).Select(f =>
                    new SyncCompletionTaskItem { Type = SyncCompletionTaskType.Delete, DestinationPath = Path.Combine(syncTask.BasePath, f.Path) }));
                return SyncResult<SyncCompletionTaskItem[]>.Ok(items.ToArray());
            }
            catch (Exception ex)
            {
                return SyncResult<SyncCompletionTaskItem[]>.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Runs a request until it succeeds or AskForRetry answers false, which ends the sync.
        /// </summary>
        private static async Task<T> Request<T>(SyncServerSettings settings, string what, CancellationToken token, Func<Task<T>> request)
        {
            while (true)
            {
                DTrace.Log("Sync", what);
                try
                {
                    return await request();
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    string message = what + " failed: " + ex.Message;
                    DTrace.Log("Sync", message);
                    if (!settings.AskForRetry(message))
                        throw new InvalidOperationException(message, ex);
                }
            }
        }
    }
}
