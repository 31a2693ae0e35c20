/*
 * Background service that logs an information-level heartbeat with the current time about once a
 * second until the host requests shutdown.
 */
namespace SolveVex
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;

        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
                }
                // Stopping cancels this delay, which ends the loop through an exception rather
                // than through the while check.
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
}
