/*
 * Starts the WPF application with rendering forced to software and installs two process-wide
 * exception handlers. Both handlers write the exception details to crash.log under
 * AppSettings.DataFolder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MonoMate.Models;
using MonoMate.Views;

namespace MonoMate
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Always render in software
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            base.OnStartup(e);

            // Dispatcher exceptions come from the UI thread and can be marked handled. The
            // AppDomain event also sees exceptions from other threads, but it cannot stop the
            // process from ending.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Write crash details to a log file in local app data
            Directory.CreateDirectory(AppSettings.DataFolder);
            // WriteAllText replaces the file, so only the latest crash is kept.
            File.WriteAllText(
                Path.Combine(AppSettings.DataFolder, "crash.log"),
                $"[{DateTime.Now}] Dispatcher: {e.Exception}");
            // Marking the exception handled keeps the application running instead of terminating.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Directory.CreateDirectory(AppSettings.DataFolder);
            File.WriteAllText(
                Path.Combine(AppSettings.DataFolder, "crash.log"),
                $"[{DateTime.Now}] Domain: {e.ExceptionObject}");
        }
    }
}
