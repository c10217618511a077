/*
 * Writes application errors to log4net, an HTML error file under App_Data and a support mailbox,
 * and writes debug and info entries to log4net only. Error turns the message into an HTML block
 * when an exception is given, adds the request URL, appends the block to the file and mails it.
 * The constructor flag changes both the file location and the wrapping.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SL_EAL;
using System.IO;
using log4net;
using System.Web;
using System.Net.Mail;

namespace LogManagerExt
{
    /// <summary>
    /// This is Common Class for Sending Error and Detail Mail
    /// In Additional it will make Log File
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Reassigned by each using block in Error, so it only holds an open writer while one line
        /// is being appended.
        /// </summary>
        private StreamWriter ErrorFile;
        /// <summary>
        /// When true, Error wraps every message with the request URL and resolves the file path
        /// three folders higher.
        /// </summary>
        private bool IsFromAngualr = false;

        private ILog log = null;
        public Logger(Type T)
        {
            log = LogManager.GetLogger(T);
        }
        public Logger(Type T, bool FromAngualr = false)
        {
            log = LogManager.GetLogger(T);
            IsFromAngualr = FromAngualr;
        }
        /// <summary>
        /// Use to make Log
        /// </summary>
        /// <param name="Message"></param>
        public void Debug(string Message, Exception err = null)
        {
            // Each entry ends with an HTML line break, matching the HTML body that Error builds.
            log.Debug(Message + "<br/>", err);
        }
        /// <summary>
        /// Use to make Log
        /// </summary>
        /// <param name="Message"></param>
        public void Info(string Message)
        {
            log.Info(Message + "<br/>");
        }
        /// <summary>
        /// To Send Error Message with Exception
        /// </summary>
        /// <param name="Message">Message or Parameter Name with Query</param>
        /// <param name="ObjE">Entry Attribute To Print Data</param>
        /// <param name="err">Error Message</param>
        public void Error(string Message, List<EAL> ObjE = null, Exception err = null)
        {
            // Only an exception triggers DataDetails, so a parameter list passed without an
            // exception is never rendered.
            if (err != null)
                Message = this.DataDetails(ObjE, Message, err);
            log.Error(Message + "<br/>", err);
            string Url = "";
            string Path = "";
            try
            {
                // Reading this outside a request throws, because HttpContext.Current is null
                // there; the catch then stores the exception text in Url.
                object UrlO = HttpContext.Current.Request.Url;
                if (UrlO != null)
                {
                    Url = UrlO.ToString();
                }
            }
            catch (Exception Ex) { Url = "Not Set + URL NotFound 0.8 " + Ex.Message; }
            // Error("x") gets wrapped; Error("x", list) with no exception keeps the raw text; with
            // the flag set, even the DataDetails output is wrapped again.
            if (!(ObjE != null ||  err != null) || IsFromAngualr) 
            {
                Message = this.NoParaDataDetails(Message, Url);
            }
            try
            {
                if (IsFromAngualr)
                {
                    Path = HttpContext.Current.Request.MapPath("../../../App_Data/") + "Error.html";
                }
                else
                {
                    Path = HttpContext.Current.Request.MapPath("App_Data/Error.html");
                }
                // The folder is created first so that AppendText does not fail on a missing
                // App_Data directory.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // Messages mentioning a deadlock are appended to the file but not mailed.
                if (Message.Contains("deadlocked"))
                {
                    using (ErrorFile = File.AppendText(Path))
                    {
                        ErrorFile.WriteLine(DateTime.Now.ToString() + "::" + Message);
                    }
                }
                else
                {
                    using (ErrorFile = File.AppendText(Path))
                    {
                        ErrorFile.WriteLine(DateTime.Now.ToString() + "::" + Message);
                    }
                    // The parameterless SmtpClient takes its host and port from the application's
                    // mail configuration.
                    using (MailMessage msg = new MailMessage("alerts@mail.example", "support@mail.example", "Error 0.8@ " + Url, Message))
                    using (SmtpClient smt = new SmtpClient())
                    {
                        msg.IsBodyHtml = true;
                        smt.Send(msg);
                    }
                }
            }
            catch (Exception Ex)
            {

            }
        }





        /// <summary>
        /// Builds an HTML block from the exception's message, stack trace and source, the query
        /// name, and one row per entry's column name, value and type, all HTML-encoded except the
        /// type.
        /// </summary>
        private string DataDetails(List<EAL> ObjE, string Message, Exception err)
        {
            StringBuilder S = new StringBuilder();
            S.Append("<h2>#Error 0.8 Details @  " + DateTime.Now.ToString() + "  </h2><hr> Exception: Message " + HttpUtility.HtmlEncode(err.Message) + "=> Trace" + HttpUtility.HtmlEncode(err.StackTrace) + "<br>=> Source" + HttpUtility.HtmlEncode(err.Source));
            S.Append("<br> <hr /><b>Query Name: " + HttpUtility.HtmlEncode(Message.ToString()) + "</b><br>");
            // A null list still produces the exception header, followed by a null marker.
            if (ObjE == null)
            {
                S.Append("ObjE -- Data is Null<br>");
                return S.ToString();
            }
            S.Append("Entity Length: " + ObjE.Count);
            for (int i = 0; i < ObjE.Count; i++)
            {
                EAL E = ObjE[i];
                S.Append("<br>ColumnName: - ");
                S.Append(HttpUtility.HtmlEncode(E.ColumnName));
                S.Append(" => ColumnData: ");
                S.Append(HttpUtility.HtmlEncode(Convert.ToString(E.ColumnData)));
                S.Append(" =>ColumnType ");
                S.Append(E.DataType.ToString());
                S.Append(";");
            }
            return S.ToString();
        }
        private string NoParaDataDetails(string Message, string Url)
        {
            StringBuilder S = new StringBuilder();
            // Only the URL is HTML-encoded; the message is inserted as given, which keeps the
            // markup from DataDetails intact.
            S.Append("<h2>#WEB API Details @  " + DateTime.Now.ToString() + " </h2><hr> Exception: Message: " + Message + "<br><b> Url : " + HttpUtility.HtmlEncode(Extensions.ToStringE(Url)) + " </b>");
            S.Append("<br> <hr />");
            return S.ToString();
        }
    }
}
