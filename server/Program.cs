using System;
using System.Configuration;
using System.Threading;

namespace cyviRix.Server
{
    /// <summary>
    /// Starts the back end with the settings of App.config and serves until stopped (Ctrl+C).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            string baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            var hosts = ServerHost.Open(baseAddress, ConfigurationManager.AppSettings["SecurityProvider"]);
            Console.WriteLine("Serving on " + baseAddress);
            stop.WaitOne();
            hosts.ForEach(host => host.Close());
        }
    }
}
