// Example: LogManagerExt's Logger in an ASP.NET request. The process hosts ASP.NET itself, with
// this folder as the application folder, and logs once plain, once with entity data and an
// exception, once a deadlock (written, not mailed), and last from an Angular front end's API
// request (its logger made first), three folders up. Error.html lands in App_Data; the mails go to
// the SMTP server that web.config names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Hosting;
using LogManagerExt;
using SL_EAL;

namespace LogExample
{
    public static class Program
    {
        static void Main()
        {
            var host = (RequestHost)ApplicationHost.CreateApplicationHost(
                typeof(RequestHost), "/", AppDomain.CurrentDomain.BaseDirectory);
            host.Run();
        }
    }

    public class RequestHost : MarshalByRefObject
    {
        public void Run()
        {
            log4net.Config.XmlConfigurator.Configure();
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("Default.aspx", "", Console.Out));
            var log = new Logger(typeof(RequestHost));
            var apiLog = new Logger(typeof(RequestHost), true);

            log.Debug("Order 42: request started");
            log.Info("Order 42: saving");
            log.Error("Order 42 could not be saved");
            try
            {
                throw new InvalidOperationException("Cannot insert NULL into column 'Customer'");
            }
            catch (Exception ex)
            {
                var columns = new List<EAL>
                {
                    new EAL { ColumnName = "OrderId", ColumnData = 42, DataType = SqlDbType.Int },
                    new EAL { ColumnName = "Note", ColumnData = "<rush> & fragile", DataType = SqlDbType.NVarChar }
                };
                log.Error("usp_SaveOrder", columns, ex);
            }
            log.Error("Transaction (Process ID 57) was deadlocked on lock resources with another process");

            HttpContext.Current.RewritePath("/api/orders/save/Default.aspx");
            apiLog.Error("Order 43 could not be saved", null, new TimeoutException("The server did not answer"));

            Console.WriteLine("Logged; Error.html is in " + HttpRuntime.AppDomainAppPath + "App_Data");
        }
    }
}
