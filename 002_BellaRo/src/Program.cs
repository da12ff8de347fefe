/*
 * Runs Velopack's startup hooks before creating and running the App.
 */
using System;
using Velopack;

namespace BellaRo;

static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
