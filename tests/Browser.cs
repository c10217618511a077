/*
 * Starts processes for the tests with an environment aimed at the stubs folder and at the test
 * spool and registry folders, and, on request, a preloaded modemlines library. Send writes one
 * JSON message to the browser script's input, closes it and parses the whole output as one JSON
 * object. Run returns a command's trimmed output. Every fact shares these folders, so parallel
 * test runs are turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eDriver.Tests
{
    /// <summary>
    /// Starts eDriver.exe from the tests' folder as a browser does, through stubs/browser, with
    /// the stand-ins on hand and the spool and registry stores in that folder.
    /// </summary>
    static class Browser
    {
        public static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// Climbs four folders from the output folder, and GetFullPath removes the '..' parts, so
        /// PATH and LD_LIBRARY_PATH get a plain absolute path.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(ExeFolder, "../../../../stubs"));
        public static readonly string Spool = Path.Combine(ExeFolder, "spool");
        public static readonly string Registry = Path.Combine(ExeFolder, "registry");

        /// <summary>
        /// UseShellExecute must be false for the streams to be redirected and for the variables set
        /// below to reach the process.
        /// </summary>
        public static ProcessStartInfo StartInfo(string file, string arguments, bool modemLines = false)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = ExeFolder
            };
            var environment = info.EnvironmentVariables;
            environment["MONO_IOMAP"] = "all";
            // Uses the Unix colon separator, and puts the stubs folder first, so its commands win
            // over system ones of the same name.
            environment["PATH"] = Stubs + ":" + environment["PATH"];
            environment["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "bin");
            environment["WINSPOOL_DIR"] = Spool;
            environment["MONO_REGISTRY_PATH"] = Registry;
            if (modemLines)
                environment["LD_PRELOAD"] = Path.Combine(Stubs, "bin", "modemlines.so");
            return info;
        }

        /// <summary>The host's reply to one message.</summary>
        public static JObject Send(object message, bool modemLines = false)
        {
            var info = StartInfo(Path.Combine(Stubs, "browser"), Path.Combine(ExeFolder, "eDriver.exe") + " -", modemLines);
            using (var browser = Process.Start(info))
            {
                browser.StandardInput.Write(JsonConvert.SerializeObject(message));
                // Closing the input marks the end of the message; without it the host could keep
                // waiting for more input while ReadToEnd waits for the host.
                browser.StandardInput.Close();
                string reply = browser.StandardOutput.ReadToEnd();
                browser.WaitForExit();
                return JObject.Parse(reply);
            }
        }

        public static string Run(string file, string arguments)
        {
            using (var process = Process.Start(StartInfo(file, arguments)))
            {
                // Output is read before WaitForExit so a full pipe cannot stall the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}
