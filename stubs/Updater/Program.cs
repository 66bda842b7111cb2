// Stand-in for the separate updater program AlveRen.Updater.exe: takes the arguments that
// VersionControl.ActualizarAplicacion passes and records the remote version as the installed one.
using System;
using System.IO;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("usage: AlveRen.Updater.exe <folder, spaces as *> <app> <exeName> <version> <hide|show>");
            return 1;
        }
        string folder = args[0].Replace('*', ' ');
        File.WriteAllText(Path.Combine(folder, args[1] + ".version"), args[3]);
        Console.WriteLine($"AlveRen.Updater: {args[1]} ({args[2]}) in {folder} updated to {args[3]} ({args[4]})");
        return 0;
    }
}
