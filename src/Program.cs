/*
 * Starts the program in one of two modes. With the elevated-toggle argument it carries out a
 * single request received over a pipe and then exits. Otherwise it holds a named mutex so only one
 * interactive copy runs, installs fatal-error handlers, and builds the services the main window
 * uses. Both modes build the state store, backup store and mutation service from an AppPaths, so
 * the elevated run writes under the data root that the request names.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ContextMenuManager.Services;

namespace ContextMenuManager
{
    internal static class Program
    {
        private const string MutexName = @"Local\ContextMenuManager-5D79F1B5-0C8C-49AB-95E0-88EF389C724B";

        [STAThread]
        private static void Main(string[] args)
        {
            // Exactly two arguments are required; any other count falls through to normal startup.
            if (args.Length == 2 && args[0].Equals("--elevated-toggle", StringComparison.OrdinalIgnoreCase))
            {
                RunElevatedToggle(args[1]);
                return;
            }

            bool createdNew;
            // The mutex is owned for the whole Application.Run call and released on dispose, so a
            // second launch sees createdNew as false only while the window is open.
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("右键管家已经在运行。请切换到已打开的窗口。", "右键管家", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var appPaths = AppPaths.Create();
                // CatchException sends UI-thread exceptions to ThreadException instead of ending
                // the process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (_, e) => HandleFatalException(appPaths, e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (_, e) => HandleFatalException(appPaths, e.ExceptionObject as Exception ?? new Exception("Unknown fatal error."));
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var stateStore = new ManagedStateStore(appPaths);
                var backupStore = new BackupStore(appPaths);
                var scanner = new RegistryMenuScanner(stateStore);
                var writer = new RegistryMutationService(backupStore, stateStore, appPaths);
                var win11 = new Windows11ContextMenuService(appPaths);
                Application.Run(new UI.MainForm(scanner, writer, win11, appPaths));
            }
        }



        private static void RunElevatedToggle(string requestPath)
        {
            try
            {
                using (var pipe = ElevationProtocol.ConnectClientAndValidateServer(requestPath))
                {
                    var request = ElevationProtocol.ReadRequest(pipe);
                    var paths = AppPaths.CreateAtRoot(request.DataRoot);
                    var store = new ManagedStateStore(paths);
                    var writer = new RegistryMutationService(new BackupStore(paths), store, paths);
                    // Blocks on the async call because this path has no message loop to resume on.
                    var result = writer.ExecuteElevatedRequestAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                    ElevationProtocol.WriteResult(pipe, request, result);
                }
            }
            catch
            {
                // Any failure, including a pipe that fails validation, is reported only through
                // exit code 2, and no result is written back.
                Environment.ExitCode = 2;
            }
        }

        private static void HandleFatalException(AppPaths appPaths, Exception exception)
        {
            try
            {
                // If creating the folder or writing the log fails, the catch still shows the
                // exception message, without the file path.
                Directory.CreateDirectory(appPaths.Logs);
                var file = Path.Combine(appPaths.Logs, "fatal.log");
                // Appends with an ISO 8601 timestamp so earlier crashes stay in the log.
                File.AppendAllText(file, $"[{DateTimeOffset.Now:O}] {exception}\r\n\r\n");
                MessageBox.Show("程序遇到错误，已记录到：\r\n" + file + "\r\n\r\n" + exception.Message, "右键管家", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { MessageBox.Show(exception.Message, "右键管家", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
