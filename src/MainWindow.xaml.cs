/*
 * Scans the files under the configured base path on a background task, then takes one of two
 * routes depending on whether an api url is configured. With one, it syncs from the server into a
 * temp folder, writes the resulting change list to diff.json, runs an elevated finisher process on
 * it, waits for that process and then starts the configured application. Without one, it writes
 * hashes.json plus a gzip copy of every scanned file under the destination path. Work runs off the
 * UI thread, so every label and progress update goes through the Dispatcher. The ended flag
 * decides whether closing the window asks for confirmation.
 */
using System;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SyncLib;
using System.IO.Compression;
using System.Threading.Channels;
using StockSubmitter.Net;
using System.ComponentModel;
using System.Windows.Controls;

namespace SyncUpdaterCore
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used when the config has no "title" key.
        /// </summary>
        private const string defaulttitle="Updater";
        /// <summary>
        /// Filled from config in StartUpdating before the worker task starts and passed to the
        /// synchronizer; UpdateCompleted reads the config key directly instead.
        /// </summary>
        private string tmppath = null;
        /// <summary>
        /// While false, Window_Closing asks before closing; it is set by the worker task and by
        /// dispatcher callbacks just before the process exits on most paths.
        /// </summary>
        private bool ended = false;
        public MainWindow()
        {
            InitializeComponent();
            Title = (App.Config["title"]==null) ? defaulttitle : App.Config["title"].Value<string>();
            // Runs on the UI thread, so it sets labels directly, and it returns as soon as the
            // background task is queued.
            StartUpdating();
        }
        /// <summary>
        /// Called from the worker thread; an empty "apppath" skips the launch and just exits with
        /// code 0.
        /// </summary>
        private void LaunchApp()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LblStatus.Text = "Starting application...";
                PrgMain.Value = 0f;
            }));
            if((string)App.Config["apppath"] != "")
            {
                try
                {
                    // The path is resolved against the executable's folder, and portable mode is
                    // forwarded to the launched app as a flag.
                    Process.Start(Path.Combine(App.GetExecutablePath(), (string)App.Config["apppath"]), (App.PortableMode ? "--portable" : ""));
                }
                catch(Exception ex)
                {
                    // Invoke blocks the worker until the dialog is closed and the process exits,
                    // so the sleep and Exit(0) below are not reached after a failed start.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ended = true;
                        App.DumpLog();
                        MessageBox.Show(string.Format("Failed to start application:\n{0}\n{1}", ex.ToString(), ex.StackTrace), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(1);
                    }));
                }
                // Gives the started process a moment before this one exits.
                Thread.Sleep(500);
            }
            ended = true;
            Environment.Exit(0);
        }
        /// <summary>
        /// Receives the change list produced by the server sync.
        /// </summary>
        private void UpdateCompleted(SyncCompletionTaskItem[] items)
        {
            JArray arr = new JArray();
            string diffpath = Path.Combine((string)App.Config["tmppath"], "diff.json");
            int size = items.Length;
            // An empty change list means nothing needs applying, so the finisher is skipped and
            // the app starts at once.
            if(size == 0)
            {
                LaunchApp();
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LblStatus.Text = "Updating...";
                PrgMain.Value = 0f;
            }));
            for(int i = 0;i < size;i++)
            {
                JObject obj = new JObject();
                // Each change becomes one object, with its type stored as the enum's integer
                // value; three items give an array of three objects.
                obj["type"] = (int)items[i].Type;
                obj["srcpath"] = items[i].SourcePath;
                obj["dstpath"] = items[i].DestinationPath;
                arr.Add(obj);
            }
            // FileMode.Create truncates any diff.json left from an earlier run.
            using (FileStream fs = File.Open(diffpath, FileMode.Create, FileAccess.Write, FileShare.Write))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.Write(arr.ToString());
                sw.Flush();
            }
            try
            {
                // The config key is chosen by portable mode, and the diff path is quoted so a path
                // with spaces stays one argument. The "runas" verb with shell execute asks for
                // elevation; if the user declines, Process.Start throws and the catch below
                // reports it.
                Process p = Process.Start(new ProcessStartInfo(Path.Combine(App.GetExecutablePath(), (string)App.Config[(App.PortableMode ? "updatefinisherportable" : "updatefinisher")]),
                    string.Format("\"{0}\"",diffpath))
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true
                });
                // Blocks until the finisher ends, and only then starts the app; the finisher's
                // exit code is not checked.
                p.WaitForExit();
                LaunchApp();
            }
            catch(Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ended = true;
                    App.DumpLog();
                    MessageBox.Show("Cannot launch the update finisher process: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(1);
                }));
            }
        }
        /// <summary>
        /// The no-server route: writes a json manifest of the scanned files and a gzip copy of each
        /// one, then exits.
        /// </summary>
        private void HashesReady(SyncTask task)
        {

            // One 1 MiB buffer is reused for every file.
            byte[] buf = new byte[1024 * 1024];
            string hashesout = Path.Combine(App.GetExecutablePath(), "hashes.json");
            string filesout = Path.Combine(App.GetExecutablePath(), (string)App.Config["dstpath"]);
            long total = 0, done = 0, cdone;
            JArray arr = new JArray();
            int size = task.Files.Length;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                LblStatus.Text = "Writing hashes...";
                PrgMain.Value = 0f;
            }));

            for(int i = 0;i < size;i++)
            {
                JObject obj = new JObject();
                // Only the manifest gets forward slashes; output file paths below use the path as
                // scanned.
                obj["path"] = task.Files[i].Path.Replace("\\","/");
                obj["size"] = task.Files[i].Size;
                obj["hash"] = task.Files[i].Hash;
                // The sum of all sizes is the progress denominator. If every file is empty, no
                // read returns data, so the division below never runs.
                total += task.Files[i].Size;
                arr.Add(obj);
            }

            using(FileStream fs = File.Open(hashesout, FileMode.Create, FileAccess.Write, FileShare.Write))
            using(StreamWriter sw = new StreamWriter(fs))
            {
                sw.Write(arr.ToString());
                sw.Flush();
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                LblStatus.Text = "Writing compressed files...";
                PrgMain.Value = 0f;
            }));

            try
            {
                for(int i = 0;i < size;i++)
                {
                    using(FileStream fs = File.Open(Path.Combine(task.BasePath, task.Files[i].Path), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The output mirrors the relative path with ".gz" appended, so
                        // "data/a.bin" becomes "data/a.bin.gz" under the destination folder.
                        string outputpath = Path.Combine(filesout, task.Files[i].Path + ".gz");
                        string outputdir = Path.GetDirectoryName(outputpath);
                        if(!Directory.Exists(outputdir))
                        {
                            Directory.CreateDirectory(outputdir);
                        }
                        using(FileStream fso = File.Open(outputpath, FileMode.Create, FileAccess.Write, FileShare.Write))
                        using(GZipStream gzip = new GZipStream(fso, CompressionMode.Compress))
                        {
                            int m = 1;
                            cdone = 0;
                            // Starting m at 1 enters the loop; it ends when Read returns 0 at end
                            // of file.
                            while(m > 0)
                            {
                                m = fs.Read(buf, 0, buf.Length);
                                if(m > 0)
                                {
                                    gzip.Write(buf, 0, m);
                                    cdone += m;
                                    // Invoke is synchronous, once per chunk read. For example, 4
                                    // MiB of earlier files plus 2 MiB of the current one, out of
                                    // 12 MiB in total, shows 50%.
                                    Dispatcher.Invoke(new Action(() =>
                                    {
                                        PrgMain.Value = (done + cdone) * 100d / total;
                                    }));
                                }
                            }
                            // Earlier files' bytes move into done here, while cdone restarts at 0
                            // for the next file.
                            done += fs.Length;
                            gzip.Flush();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Any read, write or directory error ends the whole export; the return keeps the
                // worker from reaching the success dialog.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("Error compressing data files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(1);
                }));
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show("All files writed successfully.", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                Environment.Exit(0);
            }));
        }

        private void StartUpdating()
        {
            SyncAPI api = null;
            // Shared by both progress callbacks to throttle UI updates, and reset to 0 before the
            // download phase.
            double oldprogress = 0;
            ProxyChecker.Init();
            // Whether the "apiurl" key exists picks between the server sync and the local export.
            if(App.Config["apiurl"] != null)
            {
                LblStatus.Text = "Checking for updates...";
                api = new SyncAPI((string)App.Config["apiurl"], (string)App.Config["dlroot"], (string)App.Config["apiid"]);
            }
            else
            {
                LblStatus.Text = "Calculating hashes...";
            }
            tmppath = (string)App.Config["tmppath"];
            // The task is fire-and-forget: its own failure paths report and exit, and an exception
            // thrown out of it (a scan or a json file that cannot be written) does so in the continuation.
            _ = Task.Run(async () =>
            {
                // The base path is resolved against the executable's folder. The callback turns
                // done/total into a percentage, guarding against a zero total.
                var tresult = await SyncTask.GetSyncTask(Path.Combine(App.GetExecutablePath(), (string)App.Config["basepath"]), (done, total) =>
                {
                    double progress = total == 0 ? 0 : done * 100d / total;
                    // Updates smaller than 0.1 points are dropped. After 12.0, a value of 12.05 is
                    // skipped and 12.15 is posted.
                    if(progress - oldprogress < 0.1)
                    {
                        return;
                    }
                    oldprogress = progress;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        PrgMain.Value = progress;
                    }));
                });
                if(!tresult.Success)
                {
                    // Set before queuing the dialog, so a close attempt in the meantime does not
                    // prompt.
                    ended = true;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        App.DumpLog();
                        MessageBox.Show(tresult.Error.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(1);
                    }));
                    return;
                }
                if(App.Config["apiurl"] == null)
                {
                    HashesReady(tresult.ResultData);
                    return;
                }
                // Awaiting the dispatcher operation makes sure the label and progress reset happen
                // before download progress starts being posted.
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    LblStatus.Text = "Downloading update...";
                    PrgMain.Value = 0f;
                }));
                oldprogress = 0;
                Synchronizer.SyncServerSettings settings = new Synchronizer.SyncServerSettings(
                    (done, total) =>
                    {
                        double progress = total == 0 ? 0 : done * 100d / total;
                        if(progress - oldprogress < 0.1)
                        {
                            return;
                        }
                        oldprogress = progress;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PrgMain.Value = progress;
                        }));
                    }, (fdone, ftotal) =>
                    {
                        // Shows files downloaded out of the total as text, for example "3/10".
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            LblFilesDownloaded.Text = fdone.ToString() + "/" + ftotal.ToString();
                        }));
                    })
                {
                    // Log lines are appended to the info box one per line.
                    Log = (msg) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TxtInfo.Text += msg + "\n";
                        }));
                    }
                    ,
                    AskForRetry = (msg) =>
                    {
                        // Invoke blocks the synchronizer until the user answers; only Yes returns
                        // true.
                        return Dispatcher.Invoke(() =>
                        {
                            return MessageBox.Show("Update failed: " + msg + "\nRetry?", "", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes;
                        });
                    }
                };
                // No cancellation token is passed, so closing the window does not stop the sync
                // through this call.
                var rresult = await Synchronizer.SyncFromServer(api, tresult.ResultData, tmppath, settings, CancellationToken.None);
                if(!rresult.Success)
                {
                    ended = true;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        App.DumpLog();
                        MessageBox.Show(rresult.Error.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(1);
                    }));
                    return;
                }
                // Success hands the change list on, which leads either to the finisher or straight
                // to the app launch.
                UpdateCompleted(rresult.ResultData);
            }).ContinueWith(t => Dispatcher.Invoke(new Action(() =>
            {
                ended = true;
                App.DumpLog();
                // Runs only when the task faults; the message comes from the first wrapped
                // exception.
                MessageBox.Show(t.Exception.InnerException.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            })), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Once ended is set the close goes ahead without a prompt.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(!ended)
            {
                var res=MessageBox.Show("Cancel the update process?","", MessageBoxButton.YesNo,MessageBoxImage.Question);
                // The close is cancelled unless the user answers Yes.
                e.Cancel = res != MessageBoxResult.Yes;
                return;
            }
        }
    }
}
