// Stand-in for Android's adb, so that the launcher runs without a phone. A device is a folder:
// ADB_DEVICES lists the connected ones, separated by ':', and a folder that doesn't exist is not
// connected. Its shell is /bin/sh run in that folder, with the folder's system/bin first on PATH.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Adb
{
    class Program
    {
        static int Main(string[] args)
        {
            var devices = (Environment.GetEnvironmentVariable("ADB_DEVICES") ?? "").Split(':')
                .Where(Directory.Exists)
                .Select(Path.GetFullPath)
                .ToArray();

            switch (args.FirstOrDefault())
            {
                case "devices":
                    // The launcher counts the pieces between the '\n's, so the line ends are fixed.
                    Console.Write("List of devices attached\n");
                    foreach (var device in devices)
                    {
                        Console.Write(Path.GetFileName(device) + "\tdevice\n");
                    }
                    Console.Write("\n");
                    return 0;
                case "shell":
                    if (devices.Length != 1)
                    {
                        Console.Error.WriteLine(devices.Length == 0 ? "error: no devices found" : "error: more than one device");
                        return 1;
                    }
                    // Like adb, the words after "shell" are joined into one command line for the
                    // device. Mono splits Arguments as a POSIX shell would, so it goes in single quotes.
                    var command = string.Join(" ", args.Skip(1));
                    var shellInfo = new ProcessStartInfo("/bin/sh", "-c '" + command.Replace("'", "'\\''") + "'")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = devices[0]
                    };
                    shellInfo.EnvironmentVariables["PATH"] = Path.Combine(devices[0], "system/bin") + ":" + Environment.GetEnvironmentVariable("PATH");
                    using (var shell = Process.Start(shellInfo))
                    {
                        shell.WaitForExit();
                        return shell.ExitCode;
                    }
                case "kill-server":
                    // The stand-in keeps no server, so there is none to stop.
                    return 0;
                default:
                    Console.Error.WriteLine("adb stand-in: unknown command");
                    return 1;
            }
        }
    }
}
