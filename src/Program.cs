/*
 * Runs a console launcher that uses a bundled Android Debug Bridge (adb) to start or stop a server
 * process on one connected device. It first ends every running adb and writes the embedded adb.exe
 * and its two DLLs to the temp folder. It then checks for exactly one device and reads the
 * installed package's APK path. Finally it starts the server if it is not already running, or
 * stops it if it is. Every adb call goes through one shared ProcessStartInfo whose Arguments are
 * overwritten before each start, so calls must stay sequential. Every path ends in
 * ShowExitMessage, which ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AndromedaClientWindows2.Properties;

namespace ConsoleApp1
{
    class Program
    {
        private static readonly string AdbPath = Path.GetTempPath() + "\\adb.exe"; // ADB executable location.
        /// <summary>
        /// Output is redirected so callers can read adb's stdout after it exits; UseShellExecute
        /// must be false for redirection to work.
        /// </summary>
        private static readonly ProcessStartInfo AdbStartInfo = new ProcessStartInfo
        {
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            FileName = AdbPath
        };
        /// <summary>
        /// Milliseconds, compared against a Stopwatch reading in StartServer.
        /// </summary>
        private static readonly int StartServerTimeout = 300000; // 5 minutes, decrease if you wish

        static void Main(string[] args)
        {
            Console.Title = "Andromeda Launcher";
            // Buffer height is set equal to the window height, which leaves no scrollback, so the
            // banner and results fit one screen.
            Console.WindowWidth = 71;
            Console.BufferWidth = 71;
            Console.BufferHeight = Console.WindowHeight;

            Console.WriteLine("======================================================================");
            Console.WriteLine("=================== Andromeda Launcher by prirabex.io ===================");
            Console.WriteLine("======================================================================");
            Console.WriteLine();
            Console.WriteLine("- This script requires Andromeda Server to be installed on the device");
            Console.WriteLine("- This script will start or stop the server depending on the situation");
            Console.WriteLine("- The process may take a few minutes if you just turn on your device");
            Console.WriteLine("- Make sure your device is connected and has the ADB option enabled");
            Console.WriteLine("- Please only have one device connected at a time!");
            Console.WriteLine();
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();

            Console.Clear();
            Console.WriteLine("======================================================================");
            Console.WriteLine("=================== Andromeda Launcher by prirabex.io ===================");
            Console.WriteLine("======================================================================");
            Console.WriteLine();

            // Other adb processes are stopped first, so that none holds the files about to be
            // extracted and the extracted binary runs its own server instead of talking to a
            // different copy.
            KillOtherAdb();
            ExtractBinaries();
            // Each of these steps calls ShowExitMessage on failure, which ends the process, so
            // later steps only run after earlier ones succeed.
            CheckDevice();

            var path = GetAndromeda();

            // Toggles the server: if it is already running, this run stops it; otherwise it starts
            // it.
            if (IsServerStarted())
            {
                StopServer();
            }
            else
            {
                StartServer(path);
            }
        }

        private static void ExtractBinaries()
        {
            try
            {
                // The DLLs are written next to adb.exe because it loads them from its own folder.
                // A failure here, for example when another program still has the files open, ends
                // the program.
                File.WriteAllBytes(AdbPath, Resources.adb);
                File.WriteAllBytes(Path.GetTempPath() + "\\AdbWinApi.dll", Resources.AdbWinApi);
                File.WriteAllBytes(Path.GetTempPath() + "\\AdbWinUsbApi.dll", Resources.AdbWinUsbApi);
            }
            catch
            {
                Console.WriteLine("An error has occured. (14045)");
                ShowExitMessage();
            }
        }

        private static void CheckDevice()
        {
            // `adb devices` prints a header line, one line per device, then a blank line, so
            // counting '\n'-separated pieces gives the device count.
            AdbStartInfo.Arguments = "devices";
            using (var adbProcess = Process.Start(AdbStartInfo))
            {
                Console.Write("=> Finding device: ");
                adbProcess.WaitForExit();
                if (adbProcess.ExitCode == 0)
                {
                    var lineCount = adbProcess.StandardOutput.ReadToEnd().Split('\n').Length;
                    // Example: no device gives "header\n\n", which splits into 3 pieces; one
                    // device gives 4; two devices give 5, which is over 4.
                    if (lineCount == 3)
                    {
                        Console.WriteLine("FAILED");
                        Console.WriteLine("No device detected.");
                        ShowExitMessage();
                    }
                    else if (lineCount > 4)
                    {
                        Console.WriteLine("FAILED");
                        Console.WriteLine("Only connect one device at a time.");
                        ShowExitMessage();
                    }
                    else
                        Console.WriteLine("OK");
                }
            }
        }

        private static string GetAndromeda()
        {
            // pm prints a line such as "package:/data/app/x/base.apk", which is the APK that
            // StartServer puts on the CLASSPATH.
            AdbStartInfo.Arguments = "shell pm path projekt.andromeda";
            using (var adbProcess = Process.Start(AdbStartInfo))
            {
                Console.Write("=> Detecting Andromeda Server: ");
                adbProcess.WaitForExit();
                if (adbProcess.ExitCode == 0)
                {
                    Console.WriteLine("OK");
                    // Removes the "package:" prefix, then splits on both CR and LF and keeps the
                    // first piece, so "package:/a/base.apk\r\n" becomes "/a/base.apk".
                    return adbProcess.StandardOutput.ReadToEnd()
                        .Replace("package:", "")
                        .Split(Environment.NewLine.ToCharArray())[0];
                }

                Console.WriteLine("FAILED");
                Console.WriteLine("Please install Andromeda Server from Google Play Store.");
                ShowExitMessage();
            }

            Console.WriteLine("An error has occured. (14000)");
            ShowExitMessage();
            return "";
        }

        /// <summary>
        /// Reports the server as running only when pidof exits with 0 and prints anything; a
        /// non-zero exit returns false.
        /// </summary>
        private static bool IsServerStarted()
        {
            // Matches the process name set by --nice-name in StartServer.
            AdbStartInfo.Arguments = "shell pidof andromeda";
            using (var adbProcess = Process.Start(AdbStartInfo))
            {
                adbProcess.WaitForExit();
                if (adbProcess.ExitCode == 0)
                {
                    return adbProcess.StandardOutput.ReadToEnd().Length > 0;
                }
            }

            return false;
        }

        private static void StartServer(string andromedaPath)
        {
            // Single quotes in the path become '\'' so the path stays one quoted word, for example
            // a'b becomes 'a'\''b'. nohup, the trailing & and the redirect to /dev/null let the
            // shell return while the server keeps running.
            AdbStartInfo.Arguments = "shell \"export CLASSPATH='" + andromedaPath.Replace("'", "'\\''") +
                                     "' && nohup app_process /system/bin --nice-name=andromeda projekt.andromeda.Andromeda >/dev/null 2>&1 &\"";
            // The adb process is not waited on; disposing the Process object does not end it, and
            // the loop below detects success instead.
            using (var _ = Process.Start(AdbStartInfo))
            {
                Console.Write("=> Starting Andromeda Server: ");
            }

            int elapsed = 0;
            var stopwatch = Stopwatch.StartNew();
            // Each check runs a new adb process, so the real polling interval is mostly adb's run
            // time and not the 1 ms sleep.
            while (elapsed < StartServerTimeout && !IsServerStarted())
            {
                System.Threading.Thread.Sleep(1);
                elapsed = (int)stopwatch.ElapsedMilliseconds;
            }

            // The loop only ends early when IsServerStarted returned true, so an elapsed time
            // under the limit means success.
            if (elapsed < StartServerTimeout)
                Console.WriteLine("OK");
            else
            {
                Console.WriteLine("FAILED");
                Console.WriteLine("Please reboot your device and try again.");
            }

            ShowExitMessage();
        }

        private static void StopServer()
        {
            string pid = "";
            AdbStartInfo.Arguments = "shell pidof andromeda";
            using (var adbProcess = Process.Start(AdbStartInfo))
            {
                adbProcess.WaitForExit();
                if (adbProcess.ExitCode == 0)
                {
                    // pidof can print several PIDs separated by spaces, and all of them are passed
                    // to kill.
                    pid = adbProcess.StandardOutput.ReadToEnd().Trim();
                }
            }

            // Keeps only digits and spaces, so "1234 5678\n" becomes "1234 5678" and nothing else
            // reaches the shell command.
            pid = new string(pid.Where(c => char.IsDigit(c) || c == ' ').ToArray());
            AdbStartInfo.Arguments = " shell kill " + pid;
            using (var adbProcess = Process.Start(AdbStartInfo))
            {
                Console.Write("=> Stopping Andromeda Server: ");
                adbProcess.WaitForExit();
                // On a non-zero exit code nothing is printed after the label.
                if (adbProcess.ExitCode == 0)
                    Console.WriteLine("OK");
            }

            ShowExitMessage();
        }

        /// <summary>
        /// The prompt is printed before KillAdb, whose ReadKey waits for the key; the process then
        /// exits with code 0 whether the run succeeded or failed.
        /// </summary>
        private static void ShowExitMessage()
        {
            Console.WriteLine();
            Console.WriteLine("Script finished. Press any key to exit...");
            KillAdb();
            Environment.Exit(0);
            
        }

        private static void KillAdb()
        {
            // Stops the adb server started by the extracted binary, so no background adb keeps
            // running after exit.
            AdbStartInfo.Arguments = " kill-server";
            try
            {
                using (var adbProcess = Process.Start(AdbStartInfo))
                {
                    adbProcess.WaitForExit();
                    if (adbProcess.ExitCode != 0)
                    {
                        Console.WriteLine("INFO: You may need to reboot your PC.");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // adb could not be started, as after a failed extraction, so no server of ours runs.
            }


            Console.ReadKey();
            
        }
        private static void KillOtherAdb()
        {
            // Matches by process name alone, so any program's adb is stopped, whatever folder it
            // runs from.
            var adbProcesses = from pr in Process.GetProcesses()
                               where pr.ProcessName == "adb"
                               select pr;

            foreach (Process adbProcess in adbProcesses)
            {
                // We’ll terminate them to use our own binary instead
                // If the user has other version, he can restart adb server later using their binary.
                adbProcess.Kill();
                // Kill returns before the process has ended, and until then it holds its files.
                adbProcess.WaitForExit();
            }
        }
    }
}
