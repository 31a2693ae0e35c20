namespace SolveVex
{
    /// <summary>
    /// Collects the inventory and sends it to the API once, when the service starts.
    /// </summary>
    public class SolmeRo : BackgroundService
    {
        private readonly ILogger<SolmeRo> _logger;

        public SolmeRo(ILogger<SolmeRo> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await InventoryCollector.CollectAndSendHardwareInventory();
            _logger.LogInformation("SolmeRo collected and sent the inventory at: {time}", DateTimeOffset.Now);
        }
    }
}
