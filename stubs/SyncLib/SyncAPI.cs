// Replacement for the missing SyncLib library: the addresses of the update server, a static
// web server over a publish folder (hashes.json and the .gz files).
using System;
using System.Linq;

namespace SyncLib
{
    public class SyncAPI
    {
        private readonly string apiurl, dlroot, apiid;

        public SyncAPI(string apiurl, string dlroot, string apiid)
        {
            this.apiurl = apiurl;
            this.dlroot = dlroot;
            this.apiid = apiid;
        }

        /// <summary>The file list: the JSON array that publishing writes to hashes.json.</summary>
        internal string ListUrl => apiurl + "?id=" + Uri.EscapeDataString(apiid);

        /// <summary>A published file, gzipped; path uses "/".</summary>
        internal string FileUrl(string path) =>
            dlroot.TrimEnd('/') + "/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) + ".gz";
    }
}
