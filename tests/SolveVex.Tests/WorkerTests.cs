using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace SolveVex.Tests
{
    public class WorkerTests
    {
        [Fact]
        public async Task Worker_logs_its_heartbeat_while_it_runs()
        {
            var logger = new FakeLogger<Worker>();
            using var worker = new Worker(logger);
            await worker.StartAsync(CancellationToken.None);
            await Task.Delay(1500);
            await worker.StopAsync(CancellationToken.None);

            Assert.True(logger.Collector.Count >= 2, $"heartbeats: {logger.Collector.Count}");
            Assert.All(logger.Collector.GetSnapshot(), record => Assert.StartsWith("Worker running at:", record.Message));
        }
    }
}
