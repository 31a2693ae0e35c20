// Stand-in for the inventory API, a server that can't be reached from here.
// POST /api/v1/inventory/insert stores each posted inventory as a file in the folder InventoryDir
// (default "received"), named after its hostname and a sequence number.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var folder = app.Configuration["InventoryDir"] ?? "received";
Directory.CreateDirectory(folder);
var sequence = Directory.GetFiles(folder).Length;

app.MapPost("/api/v1/inventory/insert", async (HttpRequest request, ILogger<Program> logger) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    string? hostname = null;
    try
    {
        using var inventory = JsonDocument.Parse(body);
        if (inventory.RootElement.ValueKind == JsonValueKind.Object && inventory.RootElement.TryGetProperty("hostname", out var value))
            hostname = value.ToString();
    }
    catch (JsonException ex)
    {
        return Results.BadRequest("The body is not JSON: " + ex.Message);
    }
    if (string.IsNullOrEmpty(hostname))
        return Results.BadRequest("The body is not a JSON object with a hostname.");

    var name = $"{hostname}-{Interlocked.Increment(ref sequence)}.json";
    var file = Path.Combine(folder, name);
    await File.WriteAllTextAsync(file, body);
    logger.LogInformation("Inventory stored in {file}", file);
    return Results.Text(name);
});

app.Run();
