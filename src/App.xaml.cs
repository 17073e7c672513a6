using Newtonsoft.Json.Linq;
using SyncLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
namespace SyncUpdaterCore
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Set by LoadConfig. Application_Startup adds a "tmppath" entry as its last step, so code
        /// reading that key must run after startup has finished.
        /// </summary>
        public static JObject Config { get; private set; }
        /// <summary>
        /// True only when the first command-line argument is exactly "--portable".
        /// </summary>
        public static bool PortableMode { get; private set; } = false;

        /// <summary>
        /// Both paths are relative to the current working directory. Application_Startup reads
        /// cfgpath only when loading hcfgpath fails.
        /// </summary>
        const string cfgpath = @"App\updater.json";            // Legacy
        const string hcfgpath = @"hasher.json";                 // NEW

        /// <summary>
        /// Deletes only the files directly inside path and leaves subfolders in place. A file that
        /// can't be deleted throws, and PrepareTempDirectory turns that into a null result.
        /// </summary>
        private static void CleanFolder(string path)
        {
            var di = new DirectoryInfo(path);
            foreach (FileInfo file in di.GetFiles())
            {
                File.Delete(file.FullName);
            }
        }
        /// <summary>
        /// Returns false when the file is missing or its text doesn't parse as a JSON object, so
        /// the caller can try the next path. Errors while opening or reading the file are outside
        /// the try and propagate to the caller.
        /// </summary>
        private bool LoadConfig(string path)
        {
            if (!File.Exists(path))
                return false;

            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader sr = new StreamReader(fs))
            {
                string data = sr.ReadToEnd();
                try
                {
                    Config = JObject.Parse(data);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Needs Config to be loaded already. The folder name is apiid, or "hasher" when that key
        /// is absent, placed under the system temp path; for example, apiid "x" gives
        /// &lt;temp&gt;\x. Any exception gives null, which Application_Startup reports before
        /// exiting.
        /// </summary>
        private string PrepareTempDirectory()
        {
            string path;
            try
            {
                path = Path.Combine(Path.GetTempPath(), Config["apiid"] != null ? (string)Config["apiid"] : "hasher");

                if (Directory.Exists(path))
                {
                    CleanFolder(path);
                }
                else
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch
            {
                return null;
            }
            return path;
        }
        /// <summary>
        /// Resolves "." against the process's current working directory, so the result changes with
        /// that directory.
        /// </summary>
        public static string GetExecutablePath() => Path.GetFullPath(".");
        /// <summary>
        /// Writes one line per frame in the form "line: file - signature" and prefixes the method
        /// name with its reflected type. For example, "Void Run(Int32)" declared in Foo.Bar becomes
        /// "Void Foo.Bar.Run(Int32)". TaskScheduler_UnobservedTaskException matches substrings
        /// against this text, so changing the format changes which exceptions it suppresses.
        /// </summary>
        private string FormatStackTrace(Exception ex)
        {
            var builder = new StringBuilder();
            var trace = new StackTrace(ex, true);

            foreach (var frame in trace.GetFrames())
            {
                MemberInfo method = frame.GetMethod();
                string name = method.ToString();
                name = name.Replace(method.Name, string.Format("{0}.{1}", method.ReflectedType, method.Name));
                builder.AppendFormat("{0}: {1} - {2}\n", frame.GetFileLineNumber(), Path.GetFileName(frame.GetFileName()), name);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Every read and write locks the list itself, because first-chance exceptions can be
        /// raised on any thread.
        /// </summary>
        public static List<string> Exceptions { get; } = new List<string>();
        /// <summary>
        /// Overwrites syncupdater.log in the temp folder with the first-chance entries followed by
        /// the SyncLib debug log. A failure is shown in a message box and not rethrown.
        /// </summary>
        public static void DumpLog()
        {
            try
            {
                using (Stream log = File.Open(Path.Combine(Path.GetTempPath(), "syncupdater.log"), FileMode.Create, FileAccess.Write, FileShare.Write))
                using (StreamWriter writer = new StreamWriter(log))
                {
                    lock (Exceptions)
                    {
                        writer.WriteLine("First chance exceptions:\n\n" + string.Join("\n\n", Exceptions));
                    }
                    writer.WriteLine("\n\nSyncLib log:\n\n" + Synchronizer.GetDebugLog());
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Caught exception in DumpLog():\n" + ex.Message);
            }
        }
        /// <summary>
        /// Writes crash.dat in this order: the version and the assembly file's time, then the
        /// message and formatted trace of each exception in the inner chain, then the first-chance
        /// list and the SyncLib log, with sep between the parts. On success it opens the file in
        /// Notepad and exits with code 1. If writing fails, it shows both exceptions and returns
        /// without exiting.
        /// </summary>
        private void UnhandledExceptionHandler(Exception e)
        {
            string dbgpath = Path.GetTempPath() + @"\crash.dat";
            string sep = "=====9g8y5389tygeg54oy4";
            // The loop below walks e down to null, so the catch reports the exception kept here.
            Exception original = e;

            try
            {

                using (StreamWriter writer = new StreamWriter(File.Open(dbgpath, FileMode.Create, FileAccess.Write, FileShare.Write)))
                {
                    // Write the infoz
                    writer.WriteLine(sep);
                    // When Version is null, the text before the dash is empty.
                    writer.WriteLine(Assembly.GetExecutingAssembly().GetName().Version?.ToString() + " - " + File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("G"));
                    writer.WriteLine(sep);

                    // Iterate through the inner exceptions
                    while (e != null)
                    {
                        writer.WriteLine(e.Message);
                        writer.WriteLine(sep);
                        writer.Write(FormatStackTrace(e));
                        writer.WriteLine(sep);
                        e = e.InnerException;
                    }
                    writer.WriteLine("Trace:");
                    writer.WriteLine(sep);
                    lock (Exceptions)
                    {
                        writer.WriteLine("First chance exceptions:\n\n" + string.Join("\n\n", Exceptions));
                    }
                    writer.WriteLine("\n\nSyncLib log:\n\n" + Synchronizer.GetDebugLog());
                    writer.Flush();
                    writer.Close();
                }
                System.Windows.MessageBox.Show("Unfortunately, the updater has crashed :(\nPlease send the crash report opened after you click OK to the developers.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Process.Start("notepad", dbgpath);
                Environment.Exit(1);
            }
            catch (Exception e2)
            {
                System.Windows.MessageBox.Show(string.Format("Caught exception in unhandled exception handler:\n{0}\n\nOriginal exception:\n{1}", e2.ToString(), original.ToString()));
            }
        }
        /// <summary>
        /// ExceptionObject is typed as object, so it is cast before calling the shared handler.
        /// </summary>
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            UnhandledExceptionHandler((Exception)args.ExceptionObject);
        }
        /// <summary>
        /// A type entry holds alternative patterns. The exception is suppressed when every string
        /// of any one pattern appears, compared by ordinal, in its formatted trace. If nothing
        /// matches, it is logged and sent to the crash handler.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            // AggregateException.InnerException is its first inner exception, so for nested
            // aggregates only the first branch at each level is examined.
            while (ex is AggregateException)
                ex = ex.InnerException;

            // Exception lists (first is exception type, second is a list of inner string declarations in its stack trace)
            var list = new Dictionary<string, string[][]> {
                { "System.ObjectDisposedException", new string[][] {
                    new string[] {"Rebex.Net.ISocket Rebex.Net.ProxySocket.Accept()", "Void Rebex.Net.ProxySocket.htfr()"}
                } }, { "System.InvalidOperationException", new string[][] {
                    new string[] { "fcaun.ucgpj`3", "fcaun.ucgpj`3"},
                    new string[] { "tyjen.fstdn`3[T0,T1,T2].ujrge", "tyjen.fstdn`3[T0,T1,T2].iiihc"},
                    new string[] { "jtflw.wrrdy`3[T0,T1,T2].acrps", "jtflw.wrrdy`3[T0,T1,T2].avgah"},
                    new string[] {"System.Collections.ArrayList+ArrayListEnumeratorSimple", "Rebex.Net.Sftp.AbortTransfer" }
                } }, { "fcaun.wfrcu", new string[][] { 
                    new string[] {}
                } }, { "tyjen.hughr", new string[][] {
                    new string[] {"tyjen.pyxjb+<ScheduleSelfMessage>d__104.pjgjp"}
                } }, { "jtflw.vbqjy", new string[][] {
                    new string[] {"jtflw.iftti+<ScheduleSelfMessage>d__104.uumjh"},
                    new string[] {"jtflw.dadew+<withTaskExceptionGuardInner>d__37.hjdvj"}
                } }, { "System.Net.WebException", new string[][] {
                    new string[] { "mupjf.gssso.kqlym", "System.IO.Stream+<>c.<BeginReadInternal>" },
                    new string[] { "tyjen.flinv.iqgbt", "System.IO.Stream+<>c.<BeginReadInternal>" },
                    new string[] { "jtflw.ufxak.felxg", "System.IO.Stream+<>c.<BeginReadInternal>" },
                    new string[] { "jtflw.ufxak.mgiri", "System.IO.Stream+<>c.<BeginReadInternal>" }
                } }, { "Rebex.Net.TlsException", new string[][] {
                    new string[] { "jtflw.nngts.scehk" },
                    new string[] { "Void jtflw.ounkj.gepgv", "Boolean jtflw.awqcb.Poll", "Boolean Rebex.Net.TlsSocket.wfnxv" },
                    new string[] { "Boolean jtflw.cnzcp.Poll", "Boolean Rebex.Net.TlsSocket.wfnxv", "Int32 jtflw.qbcri.ifqld" }
                } }, { "System.Security.Cryptography.CryptographicException", new string[][] {
                    new string[] {"jtflw.gfoyf.dwkns" }
                } }
            };
            // Keys are compared with Type.ToString output, that is, namespace-qualified names such
            // as "System.Net.WebException".
            string exceptiontype = ex.GetType().ToString();
            if (list.ContainsKey(exceptiontype))
            {
                string trace = FormatStackTrace(ex);
                int max = list[exceptiontype].Length;
                for (int i = 0; i < max; i++)
                {
                    int len = list[exceptiontype][i].Length;
                    int j;
                    // The loop stops at the first string of the pattern that is missing from the
                    // trace. For a two-string pattern where only the first string is present, j
                    // ends at 1, which is less than len, so the next pattern is tried.
                    for (j = 0; j < len; j++)
                    {
                        if (!trace.Contains(list[exceptiontype][i][j], StringComparison.Ordinal))
                            break;
                    }
                    // j reaches len only when no string was missing. An empty pattern has len 0,
                    // so it accepts that type with any trace.
                    if (j == len)       // Good list
                    {
                        // Marking the exception observed stops the runtime from treating it as
                        // unhandled and skips the crash handler below.
                        e.SetObserved();
                        return;
                    }
                }
                SyncLib.Debug.DTrace.Log("TaskException", "Unknown Stack Trace (" + exceptiontype + "):\n" + trace);
            }
            else
            {
                // A type that isn't listed is still suppressed when its message contains this
                // exact text.
                if (ex.Message.Contains("TLS 1.3 - downgrade required.", StringComparison.Ordinal))
                {
                    e.SetObserved();
                    return;
                }
                SyncLib.Debug.DTrace.Log("TaskException", "Unknown type: " + exceptiontype);
            }

            // Passes the outer e.Exception and not the unwrapped ex, so the crash report shows
            // every wrapper along with its inner exceptions.
            UnhandledExceptionHandler(e.Exception);
        }
        /// <summary>
        /// Runs for every exception thrown in the domain, including ones caught later. It adds one
        /// entry holding the message and trace of the exception and of each inner exception.
        /// Exceptions whose trace passes through RegistryKey.Win32Error are not recorded.
        /// </summary>
        private void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs args)
        {
            StringBuilder b = new StringBuilder();
            Exception ex = args.Exception;
            if (FormatStackTrace(ex).IndexOf("Microsoft.Win32.RegistryKey.Win32Error") != -1)
            {
                return;
            }
            try
            {
                while (ex != null)
                {
                    b.AppendFormat("FirstChanceException: {0}\nTrace:{1}\n\n", ex.Message, FormatStackTrace(ex));
                    ex = ex.InnerException;
                }
                lock (Exceptions)
                {
                    Exceptions.Add(b.ToString());
                }
            }
            catch (Exception e2)
            {
                // Dispatcher.Invoke shows the box on the UI thread, because this handler can run
                // on any thread.
                Dispatcher.Invoke(() => System.Windows.MessageBox.Show(string.Format("Caught exception in first chance exception handler:\n{0}\n\nOriginal exception:\n{1}", e2.ToString(), ex.ToString())));
            }
        }
        /// <summary>
        /// The handlers are attached first so that exceptions raised during the rest of startup are
        /// recorded. Config must be loaded before PrepareTempDirectory reads apiid.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            AppDomain.CurrentDomain.FirstChanceException += new EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs>(CurrentDomain_FirstChanceException);
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            if (e.Args.Length > 0 && e.Args[0] == "--portable")
            {
                PortableMode = true;
            }


            // Load config
            if (!LoadConfig(hcfgpath) && !LoadConfig(cfgpath))
            {
                // Both files failed. Because of the &&, the legacy path was tried only after
                // hasher.json failed.
                System.Windows.MessageBox.Show("Unable to load configuration file.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }
            // basepath is required by both formats, so it is checked before the format is chosen.
            if (Config["basepath"] == null)
            {
                System.Windows.MessageBox.Show("Configuration file format is invalid.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }

            // Validate config
            if (Config["apiurl"] != null)        // Modern
            {
                // The format is chosen by whether apiurl is present. The modern format also needs
                // dlroot, apiid, updatefinisher and apppath, while the legacy format needs only
                // dstpath in addition to basepath.
                if (Config["apiurl"] == null || Config["dlroot"] == null || Config["apiid"] == null || Config["basepath"] == null || Config["updatefinisher"] == null || Config["apppath"] == null)
                {
                    System.Windows.MessageBox.Show("Configuration file format is invalid.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    Environment.Exit(1);
                    return;
                }
            }
            else                // Legacy
            {
                if (Config["dstpath"] == null)
                {
                    System.Windows.MessageBox.Show("Configuration file format is invalid.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    Environment.Exit(1);
                    return;
                }
            }

            // Prepare temporary directory
            string tmppath = PrepareTempDirectory();
            if (tmppath == null)
            {
                System.Windows.MessageBox.Show("Unable to prepare temporary directory.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }

            // Init runs after the temp folder exists but before tmppath is written to Config, so
            // it can't read that key.
            Synchronizer.Init();

            // Set temporary path
            Config["tmppath"] = tmppath;
        }
    }
}
