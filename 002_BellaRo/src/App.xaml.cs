/*
 * Starts the WPF app through a custom entry point that runs Velopack's startup handling first, and
 * records startup progress and exceptions in a boot log in the temp folder.
 */
using System;

#pragma warning disable CA1416
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace BellaRo;

public partial class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var bootTrace = Path.Combine(Path.GetTempPath(), "BellaRo-boot.log");
        // WriteAllText overwrites any earlier log, so each launch starts a fresh trace.
        File.WriteAllText(bootTrace, "App.OnStartup\n");
        AppDomain.CurrentDomain.UnhandledException += (_, args) => File.AppendAllText(bootTrace, args.ExceptionObject + "\n");
        try { base.OnStartup(e); File.AppendAllText(bootTrace, "base.OnStartup returned\n"); }
        catch (Exception ex) { File.AppendAllText(bootTrace, ex + "\n"); throw; }
    }
}
