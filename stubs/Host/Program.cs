// Stand-in for the OWIN self host program: builds the service with Startup on the OWIN stand-in's
// server at AppConfig.AppSettings.ApiHost and serves until Ctrl+C, then stops the server, which
// fires host.OnAppDisposing.
using System;
using System.Threading;
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.Owin.Hosting;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };

            using (WebApp.Start(AppConfig.AppSettings.ApiHost, new Startup().Configuration))
            {
                Console.WriteLine("Service {0} listening at {1}; Ctrl+C stops it.", AppConfig.AppSettings.ServiceName, AppConfig.AppSettings.ApiHost);
                stop.WaitOne();
            }
        }
    }
}
