/*
 * Sets up the WPF application's shared state and wires the socket client, the logger and the
 * windows together. Static fields hold one model, one logger and one TCP client for the whole
 * process. OnStartup connects the client's event and log callbacks, so socket events reach
 * onCustomEvent and log lines reach the side window through onCustomLog. Unhandled exceptions from
 * the dispatcher, WinForms threads and the app domain are written to a timestamped file and then
 * reported in a dialog. OnExit disconnects the client before shutdown.
 */
namespace FxBoltAppClient
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using System.Runtime.ExceptionServices;
    using static ObterexGlobal.Global;
    using System.Diagnostics;
    using System.Threading.Tasks;

    using ObterexGlobal;
    using ViewModel;
    using QuariRia;
    using TelteVio;
    using Microsoft.Win32;
    using MahApps.Metro.Controls;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string AppName = "FX_BOLT";
	    public static string AppVersion = "v5.1.1";
	    /// <summary>
	    /// The folder path and the file name are joined without a separator, so the folder value
	    /// must already end with one for config.xml to land inside it.
	    /// </summary>
	    public static string AppConfig = GetMTProfileFolder() + "config.xml";
        public static string AppLogPrefix = "logs";

        public static RockyModel rockyModel = new RockyModel();
        public static QuariRiager quariRiager = new QuariRiager(AppLogPrefix);
        public static ObterexAsyncClientTcp rockySockClientTcp = new ObterexAsyncClientTcp();

        public static MainWindow mainWindow = null;
        public static LoginWindow loginWindow = null;
        public static SideWindow sideWindow = null;
        public static ClickPointWindow clickpointWindow = null;

        public static System.Threading.Mutex mutex = new System.Threading.Mutex(true, "{8F9F0AC4-B9A1-45ac-A8CF-72F04E6BDE8F}");

        public App()
        {
            // Each handler is registered in the constructor, before OnStartup runs.
            this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(this.App_DispatcherUnhandledException);
            TaskScheduler.UnobservedTaskException += this.TaskScheduler_UnobservedTaskException;
            System.Windows.Forms.Application.ThreadException += this.WinFormApplication_ThreadException;
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, ControlAppDomain = true)]
        protected override void OnStartup(StartupEventArgs e)
        {
            // Sets the log level to CRITICAL and turns off file logging before any callbacks are
            // wired.
            quariRiager.SetLogLevel((int)LogLevel.CRITICAL);
            quariRiager.EnableLogToFile(false);

            AppDomain.CurrentDomain.FirstChanceException += this.CurrentDomain_FirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;

            quariRiager.handlerCustomLog = new QuariRiager.onCustomLog(onCustomLog);
            // Events and log output from the TCP client go to this instance and to the shared
            // logger.
            rockySockClientTcp.handlerCustomEvent = new ObterexAsyncClientTcp.onCustomEvent(onCustomEvent);
            rockySockClientTcp.handlerWriteLine = new ObterexAsyncClientTcp.onWriteLine(quariRiager.WriteLine);
            rockySockClientTcp.handlerWriteException = new ObterexAsyncClientTcp.onWriteException(quariRiager.WriteException);

            base.OnStartup(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MyHandler(e.Exception.Message, e.Exception.StackTrace);
            // Marking the exception handled keeps the application running after the report dialog
            // closes.
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed stops the runtime from escalating an unobserved task
            // fault.
            e.SetObserved();
        }

        private void WinFormApplication_ThreadException(object sender
            , System.Threading.ThreadExceptionEventArgs e)
        {
            MyHandler(e.Exception.Message, e.Exception.StackTrace);
        }

        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MyHandler(((Exception)e.ExceptionObject).Message, ((Exception)e.ExceptionObject).StackTrace);
        }

        private static void MyHandler(string sMessage, string sStackTrace)
        {
            try
            {
                string sDump = sMessage + "\n" + sStackTrace;
                // Converts each line feed to CRLF, so "a\nb" becomes "a\r\nb" in the saved dump.
                sDump = sDump.Replace("\n", "\r\n");

                // The stamp has no year, so a crash with the same stamp a year later overwrites
                // that file.
                var sTime = GetEstTime().ToString("MMddHHmmss");
                string filename = string.Concat(GetMTProfileFolder(), AppLogPrefix + "\\Critical_" + sTime + ".txt");
                // Creates the logs folder if it is missing and does nothing if it already exists,
                // so the write that follows has a target.
                Directory.CreateDirectory(GetMTProfileFolder() + AppLogPrefix);
                File.WriteAllText(filename, sDump);

                // Opens the dump in the program associated with .txt files.
                System.Diagnostics.Process.Start(filename);
            }
            catch (Exception)
            {

            }

            // Sits outside the try block, so the dialog appears even if writing or opening the
            // dump failed.
            DialogMessageBox dialog = new DialogMessageBox("Report the problem", "Send the log report to the administrator");
            dialog.ShowDialog();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disconnects the shared client before the base shutdown runs.
            rockySockClientTcp.DisconnectFromServer();
            base.OnExit(e);
        }

        static public void windowPosSame(double left, double top)
        {
            mainWindow.Left = left;
            mainWindow.Top = top;

            // Places the side window against the main window's right edge, 32 units lower. For
            // example, left 100 and width 800 put it at 900. Both windows must already exist.
            sideWindow.Left = left + mainWindow.Width;
            sideWindow.Top = top + 32;
        }

        public void onCustomEvent(string sJson)
        {
            // Each event runs on its own background thread, so the socket callback returns at once
            // and these threads never keep the process alive.
            Thread thread = new Thread(() =>
            {
                DoCustomEvent(sJson);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void DoCustomEvent(string sJson)
        {
            try
            {
                JObject root = JsonConvert.DeserializeObject<JObject>(sJson);
                // A message without an "event" key throws here, and the catch below logs it.
                string sEvent = root["event"].ToString();

                if ((sEvent != "open") && (sEvent != "close") && (sEvent == "error"))
                {
                    return;
                }

                if (sEvent == "open")
                {
                    rockyModel.mainModel.serverAlive = true;
                }
                else if (sEvent == "close")
                {
                    // A close event clears the authorization flag together with the alive flag.
                    rockyModel.mainModel.serverAlive = false;
                    rockyModel.mainModel.socketAuthorized = false;
                }

                // The login window receives events while it exists; otherwise they go to the main
                // window.
                if (loginWindow != null)
                {
                    loginWindow.onCustomEvent(sJson);
                }
                else
                {
                    mainWindow.onCustomEvent(sJson);
                }
            }
            catch (Exception ex)
            {
                quariRiager.WriteException(ex.Message, ex.StackTrace, (int)LogLevel.CRITICAL);
            }
        }

        public void onCustomLog(string sMessage, string sTime, string sType, int nLevel, string sStack)
        {
            // Exceptions from the side window are swallowed, so a logging call never throws back
            // into the logger.
            try
            {
                if (sideWindow != null)
                {
                    sideWindow.onCustomLog(sMessage, sTime, sType, nLevel, sStack);
                }
            }
            catch (Exception)
            {
            }
        }

    }

}
