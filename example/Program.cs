/*
 * Runs the updater library's calls one after another for the app named in the first argument and
 * prints each result. It then calls ActualizarAplicacion and prints the installed version again,
 * so the effect of the update shows in the output.
 */
using System;
using AlveRen.Updater;

// What an app does at start-up: Example <app> [show]
class Program
{
    static void Main(string[] args)
    {
        // The app name is required: with no arguments, args[0] throws before anything is printed.
        string app = args[0];
        Console.WriteLine("GetLocalVersion: " + VersionControl.GetLocalVersion(app));
        // The beta flag is read once here and reused at the file listing below, so both use the
        // same channel.
        bool beta = VersionControl.GetBetaMode(app);
        Console.WriteLine("GetBetaMode: " + beta);
        Console.WriteLine("GetRemoteVersion: " + VersionControl.GetRemoteVersion(app));
        Console.WriteLine("RemoteVersion: " + VersionControl.RemoteVersion);
        Console.WriteLine("SeRequiereActualizacion: " + VersionControl.SeRequiereActualizacion(app));
        foreach (var archivo in VersionControl.GetListFilesLastVersion(app, beta))
            Console.WriteLine($"GetListFilesLastVersion: {archivo.Nombre} {archivo.Version} {archivo.Size} {archivo.MD5}");
        Console.WriteLine("GetComputerId: " + VersionControl.GetComputerId());
        Console.WriteLine("getHardwareInfo: " + SystemInfo.getHardwareInfo());
        Console.WriteLine("ReportActivity: " + VersionControl.ReportActivity(app));
        // The last argument is false only when the second command-line argument is exactly "show".
        // It is true otherwise, including when only the app name is given.
        VersionControl.ActualizarAplicacion(app, null, true, !(args.Length > 1 && args[1] == "show"));
        Console.WriteLine("GetLocalVersion: " + VersionControl.GetLocalVersion(app));
    }
}
