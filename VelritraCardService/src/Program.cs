/// <summary>
/// Runs a local web server on port 9876 with two GET routes: /status returns the status from a
/// shared CardStatusService as JSON, and /card-download returns the bytes read by a shared
/// CardDownloadService as a drivercard.ddd file.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // As singletons, one instance of each service handles every request for the whole life of
        // the app.
        builder.Services.AddSingleton<CardStatusService>();
        builder.Services.AddSingleton<CardDownloadService>();
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                // Only the portal's pages may read the card from a browser, not any site visited.
                policy.WithOrigins("https://velritra.example")
                      .AllowAnyMethod()
                      .AllowAnyHeader();
            });
        });
        var app = builder.Build();
        // Apply CORS middleware
        app.UseCors();

        app.MapGet("/status", (CardStatusService cardService) =>
        {
            var status = cardService.GetStatus();
            return Results.Json(status);
        });
        app.MapGet("/card-download", async (CardDownloadService downloadService) =>
        {
            try
            {
                var bytes = await downloadService.ReadDriverCardDumpAsync();
                return Results.File(
                    bytes,
                    contentType: "application/octet-stream",
                    fileDownloadName: "drivercard.ddd");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur card-download : " + ex);
                // Results.Problem gives a 500 reply whose detail carries the exception message, so
                // the caller can show why the read failed.
                return Results.Problem("Erreur lors de la lecture de la carte : " + ex.Message);
            }
        });


        // Binding to localhost accepts connections only from this machine.
        app.Run("http://localhost:9876");
    }
}
