// Runs the built launcher under Mono against the stand-ins in stubs/ and checks what it prints.
// All tests stay in this class so that they run one after another: each run ends other adb
// processes, and pidof sees the server app's process machine-wide.
using System.Diagnostics;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherTests
    {
        private static readonly string Root = FindRoot();

        [Fact]
        public void StartsTheServerAppThenStopsIt()
        {
            // The quote and the space test the quoting of the APK path in StartServer.
            var device = MakeDevice("it's a device", true);

            Assert.Contains("=> Starting Andromeda Server: OK", Run(new[] { device }));
            Assert.NotEqual("", Pidof("andromeda"));

            Assert.Contains("=> Stopping Andromeda Server: OK", Run(new[] { device }));
            Assert.Equal("", Pidof("andromeda"));
        }

        [Theory]
        [InlineData(0, true, null, "No device detected.")]
        [InlineData(2, true, null, "Only connect one device at a time.")]
        [InlineData(1, false, null, "Please install Andromeda Server from Google Play Store.")]
        // A folder where a DLL is to be written makes the extraction fail.
        [InlineData(1, true, "AdbWinApi.dll", "An error has occured. (14045)")]
        public void RefusesWithItsMessage(int deviceCount, bool serverApp, string? folderInTheWay, string message)
        {
            var devices = Enumerable.Range(0, deviceCount).Select(i => MakeDevice("device " + i, serverApp));

            Assert.Contains(message, Run(devices.ToArray(), folderInTheWay));
        }

        private static string Run(string[] devices, string? folderInTheWay = null)
        {
            // Each run gets its own temp folder for the files that the launcher writes out.
            var temp = Directory.CreateTempSubdirectory().FullName;
            if (folderInTheWay != null)
            {
                Directory.CreateDirectory(Path.Combine(temp, folderInTheWay));
            }

            var info = new ProcessStartInfo("mono", Path.Combine(Root, "src", "bin", "Debug", "net48", "Launcher.exe"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["ADB_DEVICES"] = string.Join(":", devices);
            info.Environment["TMPDIR"] = temp;
            using (var launcher = Process.Start(info)!)
            {
                launcher.StandardInput.Close();
                var output = launcher.StandardOutput.ReadToEndAsync();
                // The launcher waits five minutes for a server app that never comes up.
                if (!launcher.WaitForExit(60000))
                {
                    launcher.Kill(true);
                    Assert.Fail("The launcher did not finish within a minute:\n" + output.Result);
                }
                return output.Result;
            }
        }

        private static string MakeDevice(string name, bool serverApp)
        {
            var device = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            Directory.CreateDirectory(Path.Combine(device, "system"));
            Directory.CreateSymbolicLink(Path.Combine(device, "system", "bin"), Path.Combine(Root, "stubs", "device", "system", "bin"));
            if (serverApp)
            {
                var app = Directory.CreateDirectory(Path.Combine(device, "data", "app", "projekt.andromeda-1"));
                File.WriteAllText(Path.Combine(app.FullName, "base.apk"), "placeholder");
            }
            return device;
        }

        private static string Pidof(string name)
        {
            using (var pidof = Process.Start(new ProcessStartInfo("pidof", name) { RedirectStandardOutput = true })!)
            {
                var output = pidof.StandardOutput.ReadToEnd().Trim();
                pidof.WaitForExit();
                return output;
            }
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent!;
            }
            return folder.FullName;
        }
    }
}
