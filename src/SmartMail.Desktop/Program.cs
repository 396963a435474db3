/*
 * Starts the desktop app: hooks a resolver that loads missing assemblies from the lib folder, runs
 * Velopack startup, then runs App.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Velopack;

namespace SmartMail.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        // Registered first so assemblies needed later can already be found in lib.
        AppDomain.CurrentDomain.AssemblyResolve += LaadVanuitLib;
        StartVelopack();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// NoInlining keeps Velopack references out of Main, so they load only after the hook exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartVelopack()
    {
        VelopackApp.Build().Run();
    }

    private static Assembly? LaadVanuitLib(object? sender, ResolveEventArgs e)
    {
        var naam = new AssemblyName(e.Name);
        var basis = AppDomain.CurrentDomain.BaseDirectory;

        var pad = Path.Combine(basis, "lib", naam.Name + ".dll");
        if (File.Exists(pad))
        {
            return Assembly.LoadFrom(pad);
        }

        // Satellite assemblies are looked up under lib/culture-name; returning null lets
        // resolution fail as usual.
        if (!string.IsNullOrEmpty(naam.CultureName))
        {
            var satellietPad = Path.Combine(basis, "lib", naam.CultureName, naam.Name + ".dll");
            if (File.Exists(satellietPad))
            {
                return Assembly.LoadFrom(satellietPad);
            }
        }

        return null;
    }
}
