/*
 * Points the working directory at the executable's folder and logs unhandled exceptions, from any
 * thread or the UI dispatcher, to a text file in that folder, using the cached directory for both.
 */
namespace EvviMex
{
    public partial class App : System.Windows.Application
    {
        static string _exeDirectory;

        /// <summary>
        /// Computed on first access, then reused by the constructor and the logger.
        /// </summary>
        public static string ExeDirectory => _exeDirectory ??= GetExeDirectory();

        static string GetExeDirectory()
        {
            // PowerShell 등에서 로드 시 CurrentDirectory 불확실 대비: Environment.ProcessPath 사용
            string exePath = System.Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                string dir = System.IO.Path.GetDirectoryName(exePath);
                if (!string.IsNullOrEmpty(dir))
                    return dir;
            }
            // Used when the process path or its directory part is null or empty.
            return System.AppContext.BaseDirectory;
        }

        public App()
        {
            string dir = ExeDirectory;
            // A failure to change the working directory is ignored so startup continues.
            try
            {
                if (System.IO.Directory.Exists(dir))
                    System.Environment.CurrentDirectory = dir;
            }
            catch { }
            System.AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        static void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            LogException((System.Exception)e.ExceptionObject, "Unhandled");
        }

        static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception, "Dispatcher");
            // Leaving Handled false lets the exception keep propagating, so the app still
            // terminates after logging.
            e.Handled = false;
        }

        static void LogException(System.Exception ex, string source)
        {
            try
            {
                string path = System.IO.Path.Combine(ExeDirectory, "EvviMex_error.txt");
                string[] lines = {
                    $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}",
                    ex.ToString(),
                    "---",
                    ""
                };
                // Each entry is a timestamped source line, the exception text and a separator, and
                // any write error is swallowed so the handler cannot throw again.
                System.IO.File.AppendAllText(path, string.Join(System.Environment.NewLine, lines));
            }
            catch { }
        }
    }
}
