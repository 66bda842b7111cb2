using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

namespace AlveRen.Updater.Tests
{
    // The jobs that go through the update service stand-in (stubs/setup.sh starts it over stubs/data,
    // where the app Demo has 1.0.0.0 as stable and 1.1.0.0 as beta).
    public class ServiceTests : IDisposable
    {
        const string App = "Demo";

        public void Dispose()
        {
            foreach (var name in new[] { App, "UnknownApp" })
            {
                File.Delete(Path.Combine(VersionControl.DirPath, name + ".version"));
                File.Delete(Path.Combine(VersionControl.DirPath, name + ".beta"));
            }
        }

        // Where the service keeps the reports it receives.
        static string ReportsFile([CallerFilePath] string here = null)
        {
            // The compiler fills in this source file's path, so the result only points at the
            // right place where the source tree is present.
            return Path.Combine(Path.GetDirectoryName(here), "..", "stubs", "data", "reports.txt");
        }

        static string Run(string fileName, string arguments)
        {
            // Redirecting standard output requires UseShellExecute to be false.
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full output buffer cannot block the
            // child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void RemoteVersionFollowsTheChannelAndReportsTheMachine()
        {
            var reports = ReportsFile();
            int reported = File.Exists(reports) ? File.ReadAllLines(reports).Length : 0;
            Assert.Equal(new Version("1.0.0.0"), VersionControl.GetRemoteVersion(App));
            // Exactly one new report line is expected, so asking for the remote version also posts
            // a report.
            Assert.Equal(reported + 1, File.ReadAllLines(reports).Length);
            Assert.Equal("1.0.0.0", VersionControl.RemoteVersion);
            // Writing "1" to the beta file switches Demo to the beta channel, whose last version
            // is 1.1.0.0.
            File.WriteAllText(Path.Combine(VersionControl.DirPath, App + ".beta"), "1");
            Assert.Equal(new Version("1.1.0.0"), VersionControl.GetRemoteVersion(App));
            Assert.Equal("1.1.0.0", VersionControl.RemoteVersion);
        }

        [Fact]
        public void UpdateIsNeededOnlyWhenTheRemoteVersionIsNewer()
        {
            Assert.True(VersionControl.SeRequiereActualizacion(App));
            VersionControl.SetLocalVersion(App, "1.0.0.0");
            // Equal versions need no update.
            Assert.False(VersionControl.SeRequiereActualizacion(App));
        }

        [Fact]
        public void FilesOfTheLastVersionCarryTheirSizeAndMd5()
        {
            var archivos = VersionControl.GetListFilesLastVersion(App, true);
            // The service lists the files sorted by path, so notes.txt comes before readme.txt.
            Assert.Equal(new[] { "notes.txt", "readme.txt" }, archivos.Select(a => a.Nombre));
            var readme = archivos[1];
            Assert.Equal("1.1.0.0", readme.Version);
            // Size is the file length in bytes. The MD5 is the lowercase hex hash the service
            // computes over the file's bytes.
            Assert.Equal(20, readme.Size);
            Assert.Equal("8a2893117794488f3724cfc5dcdc2d67", readme.MD5);
        }

        [Fact]
        public void AnUnknownAppGivesNoVersionNoUpdateAndNoFiles()
        {
            // For an unknown app the service answers "error", which is expected to come back as
            // null, no update and an empty list.
            Assert.Null(VersionControl.GetRemoteVersion("UnknownApp"));
            Assert.False(VersionControl.SeRequiereActualizacion("UnknownApp"));
            Assert.Empty(VersionControl.GetListFilesLastVersion("UnknownApp", false));
        }

        [Fact]
        public void FailedCallsGiveNull()
        {
            // The service maps no such route, so the call fails.
            Assert.Null(VersionControl.Get("https://updates.example/AppControl/App/GetData.asmx/noSuchCall"));
            // The data field is not valid base64, so the service answers BadRequest.
            Assert.Null(VersionControl.Post("https://updates.example/AppControl/App/SetData.asmx/postReportComputer", "{\"data\":\"not base64\"}"));
        }

        [Fact]
        public void TheComputerIdIsAskedForOnceAndThenKept()
        {
            object kept;
            // Any existing computerId is saved and removed, so the test exercises the first
            // request. Passing false to DeleteValue avoids a throw when the value is absent.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DevCenter"))
            {
                kept = key.GetValue("computerId");
                key.DeleteValue("computerId", false);
            }
            try
            {
                var computerId = VersionControl.GetComputerId();
                // The service's counter starts at 1, so any id it hands out is positive.
                Assert.True(long.Parse(computerId) > 0);
                // A second request would get a new number from the service, so an equal answer
                // shows the id was kept in the registry.
                Assert.Equal(computerId, VersionControl.GetComputerId());
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DevCenter"))
                    Assert.Equal(computerId, key.GetValue("computerId"));
            }
            finally
            {
                // The saved id is restored only if one existed; otherwise the id obtained here
                // stays.
                if (kept != null)
                    using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DevCenter"))
                        key.SetValue("computerId", kept);
            }
        }

        [Fact]
        public void GetHardwareInfoDescribesThisMachine()
        {
            Assert.Equal(ExpectedHardware(), SystemInfo.getHardwareInfo());
        }

        static string ExpectedHardware()
        {
            string cpu = Run("lscpu", "").Split('\n').First(line => line.StartsWith("Model name:")).Substring("Model name:".Length).Trim();
            long memKb = long.Parse(File.ReadAllLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            string os = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME=")).Substring("PRETTY_NAME=".Length).Trim('"');
            // RAM is the MemTotal kilobytes turned into bytes and then divided three times by
            // 1024. For example, 16384000 kB gives 16777216000 bytes and then "15.625". Commas are
            // stripped from the CPU and OS names, and the OS part always ends with ";64-bit;".
            return $"{{\"CPU\":\"{cpu.Replace(",", "")}\",\"RAM\":\"{(decimal)memKb * 1024 / 1024 / 1024}\",\"SO\":\"{os.Replace(",", "")};64-bit;\"}}";
        }

        [Fact]
        public void TheActivityReportReachesTheServiceDecoded()
        {
            VersionControl.SetLocalVersion(App, "1.0.0.0");
            // The service replies with the number of lines now in reports.txt, so the reply must
            // equal that count.
            string reply = VersionControl.ReportActivity(App);
            var reports = File.ReadAllLines(ReportsFile());
            Assert.Equal(reports.Length.ToString(), reply);
            // The last report holds six pipe-separated fields; the service rejects any other
            // count.
            Assert.Equal($"{VersionControl.GetComputerId()}|{Environment.UserName}|{Environment.MachineName}|{ExpectedHardware()}|{App}|1.0.0.0", reports.Last());
        }

        [Fact]
        public void TheExampleRunsTheUpdaterOnlyWhenAnUpdateIsNeeded()
        {
            // The folder name is unique and holds a space.
            string folder = Path.Combine(Path.GetTempPath(), "AlveRen Updater " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (var file in new[] { "Example.exe", "AlveRen.Updater.dll", "AlveRen.Updater.exe" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
                string example = $"\"{Path.Combine(folder, "Example.exe")}\" {App}";

                Assert.Contains("AlveRen.Updater: Demo", Run("mono", example));
                Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(folder, App + ".version")));
                // Once the installed version matches, the second run must not start the updater.
                Assert.DoesNotContain("AlveRen.Updater: Demo", Run("mono", example));
                // An executable whose name holds a space reaches the updater as one argument.
                File.Delete(Path.Combine(folder, App + ".version"));
                File.Copy(Path.Combine(folder, "Example.exe"), Path.Combine(folder, "Example App.exe"));
                Assert.Contains("AlveRen.Updater: Demo (Example App.exe)", Run("mono", $"\"{Path.Combine(folder, "Example App.exe")}\" {App}"));
            }
            finally
            {
                // The recursive delete also removes the copies and any version file written during
                // the runs.
                Directory.Delete(folder, true);
            }
        }
    }
}
