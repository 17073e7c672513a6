// Replacement for the update finisher program, which is missing: applies the diff.json that
// SyncUpdaterCore writes ([{type, srcpath, dstpath}], type 0 copy, 1 delete) to the installed files.
using System;
using System.IO;
using System.Text.Json;

try
{
    using JsonDocument diff = JsonDocument.Parse(File.ReadAllText(args[0]));
    foreach (JsonElement item in diff.RootElement.EnumerateArray())
    {
        int type = item.GetProperty("type").GetInt32();
        string dst = item.GetProperty("dstpath").GetString();
        if (type == 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(item.GetProperty("srcpath").GetString(), dst, true);
        }
        else if (type == 1 && File.Exists(dst))
        {
            File.Delete(dst);
        }
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("Update failed: " + ex.Message);
    return 1;
}
