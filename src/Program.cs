using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolveVex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Run blocks until the host stops, which under the Service Control Manager means a
            // service stop.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService() // configure the app to run as a Windows service
                .ConfigureServices((hostContext, services) =>
                {
                    // SolmeRo sends the inventory once; Worker logs its heartbeat while the host runs.
                    services.AddHostedService<SolmeRo>(); // register SolmeRo as a hosted service
                    services.AddHostedService<Worker>();
                });
    }
}
