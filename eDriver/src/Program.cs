/*
 * Chooses its mode from the command line. With no arguments it writes two browser host manifests
 * beside the executable and registers them for Chrome and Firefox. With any argument it serves one
 * native messaging request and exits: it reads one length-prefixed JSON request from standard
 * input and branches on PrintType to return a system key, print raw text, read a weighbridge, or
 * save, sign and print a PDF. It then writes one length-prefixed JSON reply to standard output.
 * The replySent flag lets a signing branch write its own reply so the shared reply block is
 * skipped. Any exception becomes a reply whose msg is its message.
 */
using DigiSign;
using eDriver.Weighbridge;
using KeyGenerator;
using LogManagerExt;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;

namespace eDriver
{
    internal class ProgramWithLog
    {
        //Native messaging: max payload per message sent to the browser is 1 MB.

        private const int NativeMessageMaxBytes = 1024 * 1024;

        /// <summary>
        /// Host mode reads one message, writes one reply and returns; nothing loops waiting for a
        /// second request.
        /// </summary>
        private static void Main(string[] args)
        {
            // Logging configuration is loaded from the application config before the first Logger
            // exists, so every later Debug and Error call reaches the configured appenders.
            log4net.Config.XmlConfigurator.Configure();

            Logger log = new Logger(typeof(ProgramWithLog));
            try
            {
                // A browser launching the host passes at least one argument, so an empty argument
                // list means a manual run, which is treated as setup.
                if (args.Length == 0)
                {
                    log.Debug("Goint install Mainfest.json");
                    // The manifests, the exe path inside them and the registry values all come
                    // from the working directory, so setup has to run with the install folder as
                    // working directory for the browsers to find eDriver.exe.
                    string settingFolder = Environment.CurrentDirectory;

                    string mainFest = settingFolder + @"\" + "manifest.json";
                    string mainFestFireFox = settingFolder + @"\" + "manifestFireFox.json";

                    if (File.Exists(mainFest)) File.Delete(mainFest);
                    if (File.Exists(mainFestFireFox)) File.Delete(mainFestFireFox);

                    string DriverName = "in.valdaza.edriver";
                    string manifest = CommanFiles.manifest;
                    string manifestFireFox = CommanFiles.manifestFireFox;
                    string path = Environment.CurrentDirectory + @"\eDriver.exe";
                    // Backslashes are doubled because the path lands inside a JSON string in the
                    // manifest: C:\App\eDriver.exe becomes C:\\App\\eDriver.exe.
                    manifest = manifest.Replace("#path#", path.Replace(@"\", @"\\"));
                    manifestFireFox = manifestFireFox.Replace("#path#", path.Replace(@"\", @"\\"));

                    File.WriteAllText(mainFest, manifest);
                    File.WriteAllText(mainFestFireFox, manifestFireFox);
                    //regedit
                    string ChromeHostRegistryLocation =
                            "SOFTWARE\\Google\\Chrome\\NativeMessagingHosts\\" +
                            DriverName;

                    // The same key is written under both the 64-bit and 32-bit views of HKLM so a
                    // browser of either bitness finds the manifest. Writing to HKLM needs
                    // administrator rights; without them CreateSubKey throws and the catch block
                    // reports the error.
                    using (var regkey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64))
                    {
                        using (var key = regkey.CreateSubKey(ChromeHostRegistryLocation))
                        {
                            // An empty value name sets the key's default value, which holds the
                            // full manifest path.
                            key.SetValue("", mainFest,
                              Microsoft.Win32.RegistryValueKind.String);
                        }
                    }
                    using (var regkey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry32))
                    {
                        using (var key = regkey.CreateSubKey(ChromeHostRegistryLocation))
                        {
                            key.SetValue("", mainFest,
                              Microsoft.Win32.RegistryValueKind.String);
                        }
                    }
                    log.Debug("Chrome native messaging host registered successfully.");

                    log.Debug("Go for RegistryKey Mainfest.json");
                    #region FireFox
                    log.Debug("Now for FireFox");
                    // Firefox is registered by running REG ADD through cmd: /ve targets the
                    // default value, /t REG_SZ sets its type and /f overwrites an existing value
                    // without asking. The manifest path is quoted so folders with spaces stay one
                    // argument.
                    string command = "REG ADD \"HKLM" + "\\Software\\Mozilla" + "\\NativeMessagingHosts" + "\\in.valdaza.edriver" + "\" /ve /t REG_SZ /d \"" + mainFestFireFox + "\"  /f";
                    log.Debug("cmd: " + command);
                    ProcessStartInfo processInfo = new ProcessStartInfo("cmd", "/c " + command);
                    processInfo.RedirectStandardOutput = true;
                    processInfo.UseShellExecute = false;
                    processInfo.CreateNoWindow = true;

                    Process process = new Process();
                    process.StartInfo = processInfo;
                    process.Start();

                    // Read the output
                    string output = process.StandardOutput.ReadToEnd();
                    // ReadToEnd returns only once cmd closes its output, so by here REG ADD has
                    // finished and its console text is logged.
                    log.Debug("DONE FireFox - " + output);
                    #endregion
                    MessageBox.Show("Setup Done 4.0 !! Also install Chrome & Firefox Extension : https://setup.vendor.example/extension");
                }
                else
                {
                    // Native messaging frames each message as a 4-byte length followed by that
                    // many bytes of UTF-8 JSON.
                    log.Debug("OpenStandardInput");
                    var stdin = Console.OpenStandardInput();
                    byte[] bytes = new byte[4];
                    stdin.Read(bytes, 0, 4);
                    // The length is decoded in the machine's byte order; on a little-endian
                    // machine bytes 1A 00 00 00 give 26.
                    int length = System.BitConverter.ToInt32(bytes, 0);

                    byte[] messageBytes = new byte[length];
                    // Exactly length bytes are read one at a time, so reading stops at the message
                    // boundary.
                    for (int i = 0; i < length; i++)
                    {
                        messageBytes[i] = (byte)stdin.ReadByte();
                    }
                    log.Debug("PlainText");
                    string text = Encoding.UTF8.GetString(messageBytes);
                    log.Debug("data : " + text);
                    // If the JSON deserializes to null, the next line throws and the catch sends
                    // the error back as the reply.
                    DriverData Dd = JsonConvert.DeserializeObject(text, typeof(DriverData)) as DriverData;
                    // returnString holds the System key and weightResult the Weight reading.
                    // replySent marks that a branch already wrote the reply, so the block at the
                    // end writes none.
                    string returnString = "";
                    string weightResult = "";
                    bool replySent = false;
                    // Every request gets a random prefix from 100 to 998, because the upper bound
                    // of Next is exclusive: Invoice becomes 457Invoice. The prefix only reaches a
                    // file name in the PDF branch.
                    Dd.DocumentName = new Random().Next(100, 999) + Dd.DocumentName;
                    // PrintType is compared exactly and case-sensitively. Any value other than
                    // System, DOS or Weight, including null, falls to the PDF branch.
                    if (Dd.PrintType == "System")
                    {
                        KeyGeneration k = new KeyGeneration();
                        // The key is sent back later as the msg field of the reply, not as data.
                        returnString = k.GetSystemKey();
                    }
                    else if (Dd.PrintType == "DOS")
                    {
                        string Result = "";
                        // Data is base64 of UTF-8 text. Invalid base64 throws FormatException,
                        // which becomes the error reply.
                        using (var stream = new MemoryStream(Convert.FromBase64String(Dd.Data)))
                        {
                            StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                            // go back to beginning of the stream before reading content
                            stream.Position = 0;
                            Result = reader.ReadToEnd();
                            reader.Dispose();
                        }
                        log.Debug("DOS MODE");
                        log.Debug(Result);

                        // An empty Port sends the text to the default printer through the spooler,
                        // and any other value becomes a cmd redirection target. A null Port takes
                        // the second path and fails at IndexOfAny.
                        if (Dd.Port == "")
                        {
                            log.Debug("Driect Print");
                            // A new PrinterSettings starts on the default printer, so PrinterName
                            // is the system default printer.
                            PrinterSettings ps = new PrinterSettings();
                            log.Debug(ps.PrinterName);
                            log.Debug(Dd.Port);
                            bool Success = RawPrinterHelper.SLSendStringToPrinter(ps.PrinterName, Result);
                            log.Debug(Success.ToString());
                            // A false result from the spooler is turned into an exception so the
                            // browser receives the failure as the reply msg.
                            if (!Success) throw new Exception("Printing to " + ps.PrinterName + " failed");
                            log.Debug("SL string end");
                        }
                        else
                        {
                            log.Debug("CMD Print Print");
                            // The text goes to a fixed file in the working directory. It is
                            // deleted first because AppendAllText would otherwise add this job to
                            // the previous one.
                            string textFilePath = System.Environment.CurrentDirectory + "\\valdaza.txt";
                            if (File.Exists(textFilePath)) File.Delete(textFilePath);
                            log.Debug(textFilePath);
                            File.AppendAllText(textFilePath, Result);
                            log.Debug("tempFile");
                            // Port is pasted unquoted after > in the cmd line, so a port holding
                            // cmd operators, quotes, % or line breaks makes the request fail here.
                            // The text file has already been written by then.
                            if (Dd.Port.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) >= 0)
                                throw new Exception("Invalid port name");
                            // cmd's type copies the file's text to whatever Port names through
                            // output redirection. The process is not awaited, so the reply can go
                            // out before the copy ends.
                            System.Diagnostics.Process.Start("cmd", @"/c " + "type \"" + textFilePath + "\">" + Dd.Port);
                        }
                    }
                    else if (Dd.PrintType == "Weight")
                    {
                        log.Debug("Weight mode");

                        // The parsed reading is returned in the data field of the reply built at
                        // the end.
                        weightResult = WeighbridgeCapture.ReadParsedWeight(Dd, log);
                        log.Debug("Weight result: " + weightResult);
                    }
                    else
                    {
                        // For Windows Print
                        log.Debug("WIndod mode");
                        // Incoming PDFs are kept in a temp folder under the working directory,
                        // created on first use.
                        if (!Directory.Exists(Environment.CurrentDirectory + @"\temp")) Directory.CreateDirectory(Environment.CurrentDirectory + @"\temp");
                        string mainFolderPath = Environment.CurrentDirectory + @"\temp\";
                        string[] Allfiles = System.IO.Directory.GetFiles(mainFolderPath, "*.pdf");
                        for (int i = 0; i < Allfiles.Length; i++)
                        {
                            log.Debug("deleting old files");
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(Allfiles[i]);
                            // Only PDFs created more than five minutes ago are removed: one
                            // created at 10:00 is deleted by a run at 10:06 but kept by a run at
                            // 10:04. Signed copies also end in .pdf and are cleaned the same way.
                            if (fileInfo.CreationTime < System.DateTime.Now.AddMinutes(-5))
                            {
                                System.IO.File.Delete(Allfiles[i]);
                            }
                        }
                        // Backslash, slash, dot, @, & and # become _ and * is removed, so
                        // 457INV/12.A becomes 457INV_12_A and the only dot left is the one in the
                        // added .pdf.
                        Dd.DocumentName = Dd.DocumentName.Replace("\\", "_").Replace(".", "_").Replace("*", "").Replace("@", "_").Replace("&", "_").Replace("#", "_").Replace("/", "_");
                        log.Debug(Dd.DocumentName);

                        string FileName = Dd.DocumentName == "" ? Guid.NewGuid() + "-valdaZa.pdf" : Dd.DocumentName + "-valdaZa.pdf";
                        log.Debug(FileName);
                        string SavePath = mainFolderPath + FileName;
                        if (File.Exists(SavePath))
                            File.Delete(SavePath); // Try to delete the file
                        log.Debug("Final Path : " + SavePath);
                        // The decoded bytes are written unchanged. Invalid base64 throws before
                        // any file is written.
                        File.WriteAllBytes(SavePath, Convert.FromBase64String(Dd.Data));
                        log.Debug("Wrinting");

                        // Signing happens only when WithDigitalSign is exactly 1 and
                        // CertificateName is not empty; otherwise the unsigned file is printed
                        // below.
                        if (Dd.WithDigitalSign == 1 && Dd.CertificateName != "")
                        {
                            // This is set before signing because each SignType branch below writes
                            // its own reply. If signing throws, the catch writes the error reply
                            // instead.
                            replySent = true;
                            // A missing setting gives null, which Convert.ToBoolean turns into
                            // false. Text other than True or False, in any case, throws
                            // FormatException.
                            bool withDigitalLast = Convert.ToBoolean(ConfigurationManager.AppSettings["DigitalSignLastPage"]);
                            // When ImageName is missing it is null, and the path tested below then
                            // ends at the folder itself. File.Exists reports that as false, so no
                            // image is set.
                            string ImageName = ConfigurationManager.AppSettings["ImageName"];
                            bool StampAllPages = Convert.ToBoolean(ConfigurationManager.AppSettings["DigitalSignAllPage"]);
                            log.Debug("Start - WithDigitalSign " + ImageName);
                            VFPDigiSign d = new VFPDigiSign();

                            d.KEY = Util.Encrypt("YOUR_DIGISIGN_KEY", Util.enKey);
                            d.CertificateName = Dd.CertificateName;
                            d.SearchString = "@Digital Sign@";
                            d.Contact = Dd.CompanyName;
                            d.Location = Dd.Location;
                            d.PosX = -30;
                            d.PosY = -25;
                            if (ImageName != "" && File.Exists(Environment.CurrentDirectory + "/" + ImageName))
                            {
                                log.Debug(Environment.CurrentDirectory + "/" + ImageName);
                                d.ImageFilePath = (Environment.CurrentDirectory + "/" + ImageName);
                            }

                            d.IsSignVisible = true;
                            // DigitalSignLastPage true makes IsFirstPageOnly false, while false or
                            // missing makes it true.
                            if (withDigitalLast) d.IsFirstPageOnly = false; else d.IsFirstPageOnly = true;
                            d.StampAllPages = StampAllPages;
                            d.IsOpenAfterSinged = false;
                            log.Debug("Para Set ");

                            // The signed copy gets its own name so source and destination differ.
                            // The fixed suffix is replaced by _, a number from 10000 to 89999 and
                            // _Sign.pdf, so 457INV_12_A plus the suffix becomes
                            // 457INV_12_A_53421_Sign.pdf.
                            string afterSign = FileName.Replace("-valdaZa.pdf", "_" + new Random().Next(10000, 90000) + "_Sign.pdf");
                            string afterSignFull = mainFolderPath + afterSign;
                            log.Debug("File Name Set " + afterSignFull);
                            d.Sign(SavePath, afterSignFull);
                            log.Debug("Sign Completed @ " + afterSignFull);

                            // SignType is lowercased before matching, and a null SignType throws
                            // here, which the catch reports. An unmatched value falls to default,
                            // which prints the signed file.
                            switch (Dd.SignType.ToLower())
                            {
                                case "pdf":
                                    {
                                        log.Debug("Bytes Converting start PDF ");
                                        // The signed PDF goes back to the browser inside the reply
                                        // itself, so it must fit in one native message.
                                        SendSignedPdfBase64NativeMessage(afterSignFull, log);
                                        log.Debug("Base 64 Return done ");
                                        break;
                                    }
                                case "urlXX":
                                    {
                                        string dummyUrl = "https://api.vendor.example/erp/documents/test.pdf";
                                        string BaseURL = "http://api.vendor.example";
                                        log.Debug("Start URL ");



                                        byte[] pdfBytes = File.ReadAllBytes(afterSignFull);
                                        string base64 = Convert.ToBase64String(pdfBytes);


                                        // The upload body is a JSON array of two column-name/data
                                        // pairs: the signed file name without .pdf, and the file
                                        // as base64.
                                        StringBuilder json = new StringBuilder();
                                        json.Append("[{\"ColumnName\":\"FileName\",");
                                        json.Append("\"ColumnData\":\"" + afterSign.Replace(".pdf", "") + "\"}");
                                        json.Append(",{\"ColumnName\":\"FileData\",");
                                        json.Append("\"ColumnData\":\"" + base64 + "\"}]");

                                        log.Debug("JSONJ: " + json.ToString());
                                        // Sets which secure protocols this process allows for its
                                        // later outgoing connections.
                                        System.Net.ServicePointManager.SecurityProtocol = (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
                                        
                                        using (var client = new HttpClient())
                                        {
                                            log.Debug("USE Of -> /api/TempFS/pdf/" + Dd.AccessCode + "/true -> Start");
                                            using (var request = new HttpRequestMessage(new HttpMethod("POST"), BaseURL + "/api/TempFS/pdf/" + Dd.AccessCode + "/true"))
                                            {
                                                log.Debug("Got into link ");

                                                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                                                request.Content = new StringContent(json.ToString(), Encoding.UTF8, "application/json");
                                                var task = client.SendAsync(request);
                                                // Main is synchronous and the reply can only be
                                                // written once the response arrives, so the call
                                                // blocks on the task.
                                                task.Wait();
                                                HttpResponseMessage response = task.Result;
                                                string data = response.Content.ReadAsStringAsync().Result;
                                                log.Debug(" Result : " + data);
                                                // Failure is detected by an error text in the
                                                // response body, not by the status code.
                                                if (data.Contains("An error has occurred")) throw new Exception("PDF File Upload Failed");
                                                log.Debug("End_SecondLast api.vendor.example");
                                                // The body is treated as a JSON string, so its
                                                // quotes are stripped before it becomes the last
                                                // path segment of the returned address.
                                                dummyUrl = BaseURL + "/ERP/" + Dd.AccessCode + "/" + data.Replace("\"", "");
                                                log.Debug("temp url " + dummyUrl);
                                            }
                                        }

                                        string Return_JSON = "{\"msg\":\"#DONE#\",\"data\":\"" + dummyUrl + "\"}";
                                        int messageLength = Return_JSON.Length;

                                        var stdout = Console.OpenStandardOutput();
                                        // The length is written lowest byte first, the same
                                        // framing WriteNativeMessageLengthPrefix produces, and the
                                        // JSON follows through Console.
                                        stdout.WriteByte((byte)((messageLength >> 0) & 0xFF));
                                        stdout.WriteByte((byte)((messageLength >> 8) & 0xFF));
                                        stdout.WriteByte((byte)((messageLength >> 16) & 0xFF));
                                        stdout.WriteByte((byte)((messageLength >> 24) & 0xFF));

                                        Console.Write(Return_JSON);

                                        break;
                                    }
                                default:
                                    {
                                        log.Debug("Sign Print Start ");
                                        // PrintPDF blocks until the print application exits or
                                        // about 40 seconds pass, and only then is the reply
                                        // written.
                                        PrintPDF(Dd, afterSignFull);
                                        log.Debug("Sign Print Completed ");

                                        string Return_JSON = "{\"msg\":\"#DONE#\"}";
                                        int messageLength = Return_JSON.Length;

                                        var stdout = Console.OpenStandardOutput();
                                        stdout.WriteByte((byte)((messageLength >> 0) & 0xFF));
                                        stdout.WriteByte((byte)((messageLength >> 8) & 0xFF));
                                        stdout.WriteByte((byte)((messageLength >> 16) & 0xFF));
                                        stdout.WriteByte((byte)((messageLength >> 24) & 0xFF));

                                        Console.Write(Return_JSON);
                                        break;
                                    }
                            }

                        }
                        else
                        {
                            // The unsigned PDF is printed here, and the reply comes from the
                            // shared block below.
                            PrintPDF(Dd, SavePath);
                        }
                        log.Debug("DONE!");
                    }

                    log.Debug("OpenStandardOutput!");
                    if (!replySent)
                    {
                        if (Dd.PrintType == "Weight")
                        {
                            // The serializer builds this reply, so quotes or backslashes in the
                            // reading are escaped, and the prefix counts UTF-8 bytes.
                            string weightJson = JsonConvert.SerializeObject(new
                            {
                                msg = "#DONE#",
                                data = weightResult
                            });
                            WriteNativeMessageBytes(Encoding.UTF8.GetBytes(weightJson));
                        }
                        else
                        {
                            string Return_JSON = "{\"msg\":\"#DONE#\"}";
                            if (Dd.PrintType == "System")
                            {
                                Return_JSON = "{\"msg\":\"" + returnString + "\"}";
                            }
                            int messageLength = Return_JSON.Length;

                            var stdout = Console.OpenStandardOutput();
                            stdout.WriteByte((byte)((messageLength >> 0) & 0xFF));
                            stdout.WriteByte((byte)((messageLength >> 8) & 0xFF));
                            stdout.WriteByte((byte)((messageLength >> 16) & 0xFF));
                            stdout.WriteByte((byte)((messageLength >> 24) & 0xFF));

                            Console.Write(Return_JSON);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Every failure ends here, including one during setup. The message is logged with
                // the exception and sent as a reply whose msg is that message; serialization
                // escapes any quotes in it.
                log.Error(ex.Message, null, ex);
                string Return_JSON = JsonConvert.SerializeObject(new { msg = ex.Message });
                WriteNativeMessageBytes(Encoding.UTF8.GetBytes(Return_JSON));

            }
        }

        /// <summary>
        /// Builds a reply with msg #DONE# and the PDF as base64 in data, and refuses it above
        /// NativeMessageMaxBytes. Base64 needs 4 characters per 3 bytes and the JSON around it is
        /// 26 characters. So the largest PDF that fits is 786,411 bytes: 262,137 groups of 3 bytes
        /// give 1,048,548 characters, and adding 26 stays within 1,048,576.
        /// </summary>
        private static void SendSignedPdfBase64NativeMessage(string signPdfPath, Logger log)
        {
            byte[] pdfBytes = File.ReadAllBytes(signPdfPath);
            string base64 = Convert.ToBase64String(pdfBytes);
            log.Debug("Signed PDF bytes: " + pdfBytes.Length + ", base64 chars: " + base64.Length);
            string Return_JSON = "{\"msg\":\"#DONE#\",\"data\":\"" + base64 + "\"}";
            byte[] messageBytes = Encoding.UTF8.GetBytes(Return_JSON);
            log.Debug("Native message UTF-8 bytes: " + messageBytes.Length);
            // The exception reaches Main's catch, which sends its text to the browser in place of
            // the PDF.
            if (messageBytes.Length > NativeMessageMaxBytes)
            {
                throw new Exception(
                    "Signed PDF is too large to send to the browser (over 1 MB). Try a smaller file or use URL upload mode.");
            }
            WriteNativeMessageBytes(messageBytes);
        }

        /// <summary>
        /// Writes one complete native message. The prefix counts bytes rather than characters, and
        /// the flush pushes everything out before the process ends.
        /// </summary>
        private static void WriteNativeMessageBytes(byte[] messageBytes)
        {
            var stdout = Console.OpenStandardOutput();
            WriteNativeMessageLengthPrefix(stdout, messageBytes.Length);
            stdout.Write(messageBytes, 0, messageBytes.Length);
            stdout.Flush();
        }

        /// <summary>
        /// Writes the length as a 32-bit little-endian integer: 300 gives 2C 01 00 00.
        /// </summary>
        private static void WriteNativeMessageLengthPrefix(Stream stdout, int length)
        {
            stdout.WriteByte((byte)((length >> 0) & 0xFF));
            stdout.WriteByte((byte)((length >> 8) & 0xFF));
            stdout.WriteByte((byte)((length >> 16) & 0xFF));
            stdout.WriteByte((byte)((length >> 24) & 0xFF));
        }

        /// <summary>
        /// Prints through the Windows shell by opening the file with the Print or PrintTo verb of
        /// whatever application is registered for its type. That application then gets about 40
        /// seconds to exit before it is killed.
        /// </summary>
        private static void PrintPDF(DriverData Dd, string PrintFile) // PrintFile --> FullPath
        {
            Logger log = new Logger(typeof(ProgramWithLog));

            log.Debug("Going to Strat Print files : "+ Dd.Port);
            Process p = new System.Diagnostics.Process();

            p.StartInfo.FileName = PrintFile;
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;


            PrinterSettings ps = new PrinterSettings();

            // With no port, the Print verb is used and the default printer's name is passed as its
            // argument. With a port, PrintTo receives the port value as the printer name.
            if (Dd.Port == "")  //For direct print
            {
                p.StartInfo.Verb = "Print";
                p.StartInfo.Arguments = ps.PrinterName;
                log.Debug("priner Name with port empty : " + ps.PrinterName);
            }
            else
            {
                // Only the text before the first # is kept, so A#B becomes A. This also changes
                // Dd.Port for the caller.
                if (Dd.Port.Contains("#"))
                {
                    Dd.Port = Dd.Port.Split('#')[0];
                }
                p.StartInfo.Verb = "PrintTo";
                // The name is quoted so a name with spaces reaches the print application as one
                // argument.
                p.StartInfo.Arguments = string.Format(@"""{0}""", Dd.Port);
                log.Debug("priner Name - vai port: " + Dd.Port);
            }


            p.Start();
            int count = 0;
            // Polls every 2 seconds and stops after 20 polls, so the wait lasts about 40 seconds
            // at most.
            while (!p.HasExited)
            {
                System.Threading.Thread.Sleep(2000);
                count = count + 1;
                if (count == 20)
                {
                    break;
                }
            }

            // A print application still running after the wait is asked to close and then killed,
            // so control returns and the host can reply.
            if (!p.HasExited)
            {
                log.Debug("Going to Kill Widnows.");
                p.CloseMainWindow();
                p.Kill();
            }
        }
    }
}
