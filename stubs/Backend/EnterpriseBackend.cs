// Stand-in for the enterprise backend, a server that cannot be had here. On http://localhost:5080
// unless --urls or ASPNETCORE_URLS says otherwise: the products of each platform from products.json,
// and the App Store receipts and Play Store purchases that the app posts, recorded on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace NorsaDex.Stubs
{
    public record AppStoreReceipt(string Username, string Receipt);

    public record PlayStorePurchase(string Username, string PurchaseToken, string SubscriptionSku);

    public static class EnterpriseBackend
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null)
                builder.WebHost.UseUrls("http://localhost:5080");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var products = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "products.json")));

            app.MapGet("/enterprise/v1/products/{platform}", (string platform) =>
                products.TryGetValue(platform, out var list) ? Results.Json(list) : Results.NotFound(new { message = $"No products for {platform}" }));
            app.MapPost("/enterprise/v1/AppStoreReceipt", (AppStoreReceipt receipt) =>
                Record("App Store receipt", receipt.Username, receipt.Receipt));
            app.MapPost("/enterprise/v1/PlayStorePurchase", (PlayStorePurchase purchase) =>
                Record($"Play Store purchase of {purchase.SubscriptionSku}", purchase.Username, purchase.PurchaseToken));
            return app;
        }

        static IResult Record(string what, string username, string proof)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(proof))
                return Results.BadRequest(new { message = "A user name and a receipt or purchase token are required" });
            Console.WriteLine($"backend: recorded {what} for {username}: {proof}");
            return Results.Ok();
        }
    }
}
