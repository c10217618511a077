/*
 * Runs eDriver.exe end to end. The setup fact starts it under mono without a message, finds and
 * clicks the OK button of its message box with xdotool, then reads the two manifests and the
 * values.xml files of the file-backed registry. The other facts each send one JSON message through
 * Browser.Send and check the reply's msg together with the log, the spool folder or the file named
 * after a port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using KeyGenerator;
using Newtonsoft.Json.Linq;
using Xunit;

namespace eDriver.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// DOS print messages carry their text as Base64 of its UTF-8 bytes.
        /// </summary>
        static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        static string RegistryValue(string key) =>
            XDocument.Load(Path.Combine(Browser.Registry, "LocalMachine", key, "values.xml")).Root.Element("value").Value;

        [Fact]
        public void SetupWritesManifestsRegistersBothBrowsersAndShowsTheMessageBox()
        {
            using (var setup = Process.Start(Browser.StartInfo("mono", "eDriver.exe")))
            {
                try
                {
                    // timeout caps the blocking --sync search at 30 seconds. The first line is the
                    // first matching window id, and empty output means no OK window appeared.
                    string okButton = Browser.Run("timeout", "30 xdotool search --sync --onlyvisible --name ^OK$").Split('\n')[0];
                    Assert.NotEqual("", okButton);
                    Browser.Run("xdotool", "mousemove --window " + okButton + " 5 5 click 1");
                    // Waits up to ten seconds for the process to exit after the click; the finally
                    // block kills it if it is still running, so it cannot outlive the fact.
                    Assert.True(setup.WaitForExit(10000));
                }
                finally
                {
                    if (!setup.HasExited)
                        setup.Kill();
                }
            }

            // The expected paths join with a backslash, as the manifests and registry values
            // written by the host do.
            string folder = Browser.ExeFolder + "\\";
            foreach (var name in new[] { "manifest.json", "manifestFireFox.json" })
            {
                var manifest = JObject.Parse(File.ReadAllText(Path.Combine(Browser.ExeFolder, name)));
                Assert.Equal("in.valdaza.edriver", (string)manifest["name"]);
                Assert.Equal(folder + "eDriver.exe", (string)manifest["path"]);
            }
            Assert.Equal(folder + "manifest.json", RegistryValue("software/google/chrome/nativemessaginghosts/in.valdaza.edriver"));
            Assert.Equal(folder + "manifestFireFox.json", RegistryValue("software/mozilla/nativemessaginghosts/in.valdaza.edriver"));
        }

        [Fact]
        public void SystemRepliesWithTheKeyOfThisMachine()
        {
            var reply = Browser.Send(new { PrintType = "System" });
            // The expected key is computed in this process by the same KeyGeneration. The second
            // send shows that WithDigitalSign does not change the System reply.
            Assert.Equal(new KeyGeneration().GetSystemKey(), (string)reply["msg"]);
            reply = Browser.Send(new { PrintType = "System", WithDigitalSign = 1 });
            Assert.Equal(new KeyGeneration().GetSystemKey(), (string)reply["msg"]);
        }

        [Fact]
        public void FailureRepliesWithTheMessageAndLogsTheError()
        {
            // The expected text comes from the runtime's own FormatException, so the fact does not
            // hard-code its wording.
            string expected = Assert.Throws<FormatException>(() => Convert.FromBase64String("not base64!")).Message;
            // The log is deleted first so the match cannot come from an earlier run.
            File.Delete(Path.Combine(Browser.ExeFolder, "eDriver.log"));
            var reply = Browser.Send(new { PrintType = "DOS", Data = "not base64!", Port = "" });
            Assert.Equal(expected, (string)reply["msg"]);
            // Regex.Escape keeps characters in the message from acting as pattern syntax.
            Assert.Matches("ERROR eDriver.ProgramWithLog - <h2>#Error 0.8 Details .* Exception: Message " + Regex.Escape(expected) + "=> Trace",
                File.ReadAllText(Path.Combine(Browser.ExeFolder, "eDriver.log")));
        }

        [Fact]
        public void DosPrintWithoutPortSpoolsTheTextToTheDefaultPrinter()
        {
            // Jobs for the default printer land in the "(default)" spool folder; clearing it lets
            // Single see only this job.
            string folder = Path.Combine(Browser.Spool, "(default)");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            var reply = Browser.Send(new { PrintType = "DOS", Data = Base64("INVOICE 12\r\nTotal 450.00\r\n"), Port = "" });
            Assert.Equal("#DONE#", (string)reply["msg"]);
            // The CRLF line ends must survive byte for byte.
            Assert.Equal("INVOICE 12\r\nTotal 450.00\r\n", File.ReadAllText(Directory.GetFiles(folder).Single()));
        }

        [Fact]
        public void DosPrintToPortWritesTheTextFileAndRefusesShellCharacters()
        {
            // The port name resolves to a file of that name in the working folder, so it is
            // deleted first.
            File.Delete(Path.Combine(Browser.ExeFolder, "LPT1"));
            var reply = Browser.Send(new { PrintType = "DOS", Data = Base64("TOKEN 7"), Port = "LPT1" });
            Assert.Equal("#DONE#", (string)reply["msg"]);
            // The text is first written to a text file in the working folder, then into the file
            // named after the port.
            Assert.Equal("TOKEN 7", File.ReadAllText(Path.Combine(Browser.ExeFolder, "valdaza.txt")));
            Assert.Equal("TOKEN 7", File.ReadAllText(Path.Combine(Browser.ExeFolder, "LPT1")));

            // The '&' makes the port name invalid, and the host replies with an error.
            reply = Browser.Send(new { PrintType = "DOS", Data = Base64("TOKEN 7"), Port = "LPT1&del x" });
            Assert.Equal("Invalid port name", (string)reply["msg"]);
        }
    }
}
