/*
 * Builds the host that Program makes, with fake logging added, and runs it on the sample machine
 * with nothing listening at the inventory endpoint. After stopping it, the test counts the records
 * from category SolveVex.Worker that begin with Worker running at:.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace SolveVex.Tests
{
    public class WorkerTests
    {
        [Fact]
        public async Task Worker_logs_its_heartbeat_while_the_service_runs()
        {
            // SolmeRo runs in the same host, on the sample machine, with nothing listening at the endpoint.
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(AppContext.BaseDirectory, "sample-machine.json"));
            var closed = Receiver.Start(out var url);
            closed.Stop();
            Environment.SetEnvironmentVariable("INVENTORY_API_URL", url);

            using var host = Program.CreateHostBuilder(Array.Empty<string>())
                .ConfigureLogging(logging => logging.AddFakeLogging()).Build();
            await host.StartAsync();
            // At least two such records must be logged in these 1.5 seconds of running.
            await Task.Delay(1500);
            await host.StopAsync();

            var heartbeats = host.Services.GetFakeLogCollector().GetSnapshot()
                .Count(record => record.Category == "SolveVex.Worker" && record.Message.StartsWith("Worker running at:"));
            Assert.True(heartbeats >= 2, $"heartbeats: {heartbeats}");
        }
    }
}
