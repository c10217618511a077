/*
 * ExampleRun is a class fixture, built once for LoggerTests. It deletes earlier outputs, starts a
 * Python SMTP debugging server on port 2525, polls until the port accepts connections and runs the
 * example under mono. It then kills the server and keeps its printed output, the log file and
 * Error.html. The facts only read these captured values, so all of them check the same single run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace eDriver.Tests
{
    /// <summary>
    /// One run of the LogManagerExt example: it hosts ASP.NET and logs in requests; its web.config
    /// sends mail to 127.0.0.1:2525, where a Python DebuggingServer prints what arrives.
    /// </summary>
    public class ExampleRun
    {
        public readonly string Log, Mails;
        public readonly string[] ErrorHtml;
        public readonly bool Served;

        public ExampleRun()
        {
            // Uses the name of the folder above the test output folder to pick the example build
            // folder of the same name, then net48.
            string example = Path.Combine(Browser.Stubs, "..", "LogManagerExt", "example", "bin", new DirectoryInfo(Browser.ExeFolder).Parent.Name, "net48");
            // Old outputs are removed first so files left by an earlier run cannot satisfy the
            // assertions.
            File.Delete(Path.Combine(example, "Error.html"));
            File.Delete(Path.Combine(example, "App_Data", "Error.html"));
            File.Delete(Path.Combine(example, "LogExample.log"));
            // -u makes Python's output unbuffered, so printed mail is already in the pipe when the
            // process is killed rather than lost in a buffer.
            var smtp = Process.Start(Browser.StartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:2525"));
            try
            {
                // Polls at most 100 times at 50 ms, about five seconds. If the port never opens,
                // the run still goes ahead and the mail assertions fail.
                for (int i = 0; i < 100 && !Listening(2525); i++)
                    System.Threading.Thread.Sleep(50);
                Browser.Run("mono", Path.Combine(example, "LogExample.exe"));
            }
            finally
            {
                // Kill sits in finally so the server never outlives the fixture, even when the
                // example run throws.
                smtp.Kill();
            }
            // Reading after Kill still returns what the server wrote before it died.
            Mails = smtp.StandardOutput.ReadToEnd();
            Log = File.ReadAllText(Path.Combine(example, "LogExample.log"));
            // ReadAllLines throws if App_Data/Error.html is missing, which fails the fixture and
            // with it every fact.
            ErrorHtml = File.ReadAllLines(Path.Combine(example, "App_Data", "Error.html"));
            Served = File.Exists(Path.Combine(example, "Error.html"));
        }

        /// <summary>
        /// A connection that opens means something is bound to the port. SocketException means it
        /// was refused; other exceptions are not caught.
        /// </summary>
        static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    public class LoggerTests : IClassFixture<ExampleRun>
    {
        readonly ExampleRun run;

        public LoggerTests(ExampleRun run) => this.run = run;

        [Fact]
        public void DebugInfoAndErrorReachLog4net()
        {
            Assert.Contains("DEBUG LogExample.RequestHost - Order 42: request started<br/>", run.Log);
            Assert.Contains("INFO  LogExample.RequestHost - Order 42: saving<br/>", run.Log);
            // The Note value is expected HTML-encoded: the angle brackets and the ampersand appear
            // as entities.
            Assert.Contains("<b>Query Name: usp_SaveOrder</b><br>Entity Length: 2<br>ColumnName: - OrderId => ColumnData: 42 =>ColumnType Int;" +
                "<br>ColumnName: - Note => ColumnData: &lt;rush&gt; &amp; fragile =>ColumnType NVarChar;<br/>", run.Log);
        }

        [Fact]
        public void ErrorsInARequestGoToErrorHtmlAndMailButDeadlocksAreNotMailed()
        {
            Assert.False(run.Served);
            // One line per logged error, four in all, including the deadlock one.
            Assert.Equal(4, run.ErrorHtml.Length);
            Assert.Contains("Exception: Message: Order 42 could not be saved<br><b> Url : http://127.0.0.1/Default.aspx </b>", run.ErrorHtml[0]);
            Assert.Contains("<b>Query Name: usp_SaveOrder</b>", run.ErrorHtml[1]);
            Assert.Contains("was deadlocked", run.ErrorHtml[2]);
            // FromAngualr: App_Data three folders up from /api/orders/save/; the exception's details, wrapped.
            Assert.Contains("<h2>#WEB API Details @", run.ErrorHtml[3]);
            Assert.Contains("Order 43 could not be saved</b><br>ObjE -- Data is Null<br><br><b> Url : http://127.0.0.1/api/orders/save/Default.aspx </b>", run.ErrorHtml[3]);
            // Splitting on the marker gives one more piece than there are markers: three mails
            // give four pieces. So four errors produce three mails, and the deadlock one is the
            // error left out.
            Assert.Equal(3, run.Mails.Split(new[] { "MESSAGE FOLLOWS" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("From: alerts@mail.example", run.Mails);
            Assert.Contains("To: support@mail.example", run.Mails);
            Assert.DoesNotContain("deadlocked", run.Mails);
        }
    }
}
