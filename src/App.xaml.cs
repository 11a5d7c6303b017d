/*
 * Decides at startup whether the program acts as a command-line tool or opens the main window. A
 * single exact help, version or preset-list argument prints text and exits with code 0. A leading
 * conversion argument passes every argument to the conversion runner and exits with its code. Any
 * other leading argument that starts with two dashes prints an error and exits with code 1.
 * Otherwise the window opens and receives only the arguments that name existing files.
 */
using System;
using System.Linq;
using System.Windows;
using FreeVideoConverter.Diagnostics;
using System.IO;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class App : Application
    {
        internal static bool IsDiagnosticMode { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // With no arguments the null-conditional yields null, which compares unequal to true,
            // so the flag stays false.
            IsDiagnosticMode = e.Args.FirstOrDefault()?.StartsWith("--", StringComparison.Ordinal) == true;
            ThemeService.Current.Initialize();

            if (e.Args.Length == 1 &&
                e.Args[0].Equals("--help", StringComparison.OrdinalIgnoreCase))
            {
                // The application then ends only through the following Shutdown call, which passes
                // the exit code, rather than when windows close.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CliConsole.WriteOut(CliConversionRunner.HelpText);
                Shutdown(0);
                return;
            }
            if (e.Args.Length == 1 &&
                e.Args[0].Equals("--version", StringComparison.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CliConsole.WriteOut("8.1.0");
                Shutdown(0);
                return;
            }
            if (e.Args.Length == 1 &&
                e.Args[0].Equals("--list-presets", StringComparison.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CliConsole.WriteOut(CliConversionRunner.GetPresetCatalogJson());
                Shutdown(0);
                return;
            }
            if (e.Args.FirstOrDefault()?.Equals("--convert", StringComparison.OrdinalIgnoreCase) == true)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // OnStartup is async void, so startup returns to the dispatcher during the
                // conversion and shuts down afterwards with the runner's code.
                Shutdown(await CliConversionRunner.RunAsync(e.Args));
                return;
            }
            if (e.Args.FirstOrDefault()?.StartsWith("--", StringComparison.Ordinal) == true)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CliConsole.WriteError($"Unknown command '{e.Args[0]}'.{Environment.NewLine}{CliConversionRunner.HelpText}");
                Shutdown(1);
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            // Arguments that are not existing files, such as folder paths, are dropped without
            // notice.
            if (e.Args.Length > 0)
                window.LoadInitialPaths(e.Args.Where(File.Exists));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
