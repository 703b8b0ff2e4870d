/*
 * Tests the DO_PRODUCT_PURCHASE command from end to end. The Backend fixture starts one server for
 * the whole class, and each AppRun reaches it through the remote config JSON that names its URL.
 * Each test sends a JSON command, waits for a marker line in the app's output, then checks the
 * logged analytics, store, backend and page lines. PurchasePaid switches the billing fake to paid
 * for one purchase and switches it back afterwards. The last test checks ServiceBase on its own
 * against a separate local server.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using NorsaDex.Services;
using NorsaDex.Stubs;
using Plugin.InAppBilling;
using Xunit;

namespace NorsaDex.Tests
{
    /// <summary>
    /// The backend stand-in on a free port, and remote config that points the app at it.
    /// </summary>
    public sealed class Backend : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; server.Urls reports the bound address
        /// only once the server has started.
        /// </summary>
        readonly WebApplication server = EnterpriseBackend.Create(new[] { "--urls", "http://127.0.0.1:0" });

        /// <summary>
        /// Blocks until the server is listening, so RemoteConfig never reads an unbound URL.
        /// </summary>
        public Backend() => server.StartAsync().Wait();

        /// <summary>
        /// The doubled braces become literal JSON braces, and the first bound URL becomes the
        /// enterprise base path.
        /// </summary>
        public string RemoteConfig => $"{{\"plpProdEnterpriseUrl\": \"{server.Urls.First()}/enterprise/v1\"}}";

        /// <summary>
        /// xUnit disposes the class fixture once, after every test in PurchaseTests has run.
        /// </summary>
        public void Dispose() => server.StopAsync().Wait();
    }

    /// <summary>
    /// DO_PRODUCT_PURCHASE: the backend's products, the store, verification and the page's answer.
    /// </summary>
    public class PurchaseTests : IClassFixture<Backend>
    {
        const string Pro = "com.pelrirel.plp.pro.monthly";
        readonly Backend backend;

        public PurchaseTests(Backend backend) => this.backend = backend;

        /// <summary>
        /// Values are inserted without JSON escaping, so ids and names must not contain quotes; an
        /// empty username yields "username":"", which the refused-purchase test relies on.
        /// </summary>
        static string Purchase(string productId, string username) =>
            $"{{\"commandType\":\"DO_PRODUCT_PURCHASE\",\"productId\":\"{productId}\",\"username\":\"{username}\"}}";

        static void PurchasePaid(AppRun app, string productId, string username)
        {
            // Paid is shared state on the static billing instance, so the finally block resets it
            // even when WaitFor throws; every other test then starts with an unpaid store.
            CrossInAppBilling.Current.Paid = true;
            try
            {
                app.Send(Purchase(productId, username));
                // Waiting for the page callback means the output is complete before the caller's
                // asserts read it.
                app.WaitFor("productPurchased(");
            }
            finally
            {
                CrossInAppBilling.Current.Paid = false;
            }
        }

        [Fact]
        public void Purchase_UnpaidIsLoggedAsFailedWithThePriceAndThePageIsToldFalse()
        {
            using var app = new AppRun(remoteConfig: backend.RemoteConfig);
            app.Send(Purchase(Pro, "ann"));
            app.WaitFor("productPurchased(");
            Assert.Contains($"analytics: PurchaseStarted {{\"ProductId\":\"{Pro}\",\"Username\":\"ann\"}}", app.Output);
            Assert.Contains($"store: {Pro} not paid", app.Output);
            Assert.Contains($"analytics: PurchaseFailed {{\"ItemId\":\"{Pro}\",\"Price\":\"9990000\",\"Currency\":\"USD\"}}", app.Output);
            Assert.Contains("page: JSBridge.Controller.productPurchased('False')", app.Output);
        }

        [Fact]
        public void Purchase_UnknownProductOrMissingFieldsAreLoggedAndNothingIsBought()
        {
            using var app = new AppRun(remoteConfig: backend.RemoteConfig);
            app.Send(Purchase("com.pelrirel.plp.gold", "ann"));
            // ProductCount 2 is the number of products the backend listed, and the requested id is
            // not among them.
            app.WaitFor("analytics: ProductNotFound {\"ProductId\":\"com.pelrirel.plp.gold\",\"Username\":\"ann\",\"ProductCount\":\"2\"}");
            // Send returns the output printed for that command; with no username the failure
            // carries Price 0 and a null Currency.
            Assert.Contains($"analytics: PurchaseFailed {{\"ItemId\":\"{Pro}\",\"Price\":\"0\",\"Currency\":null}}",
                app.Send($"{{\"commandType\":\"DO_PRODUCT_PURCHASE\",\"productId\":\"{Pro}\"}}"));
            // With no productId the failure is logged under the ItemId MISSING.
            Assert.Contains("analytics: PurchaseFailed {\"ItemId\":\"MISSING\"", app.Send("{\"commandType\":\"DO_PRODUCT_PURCHASE\",\"username\":\"ann\"}"));
            // None of the three bad commands reaches the page callback.
            Assert.DoesNotContain("productPurchased(", app.Output);
        }

        [Fact]
        public void Purchase_WithoutTheBackendFindsNoProducts()
        {
            // Nothing listens on port 1, so the product fetch fails and the purchase finds no
            // product.
            using var app = new AppRun(remoteConfig: "{\"plpProdEnterpriseUrl\": \"http://localhost:1/enterprise/v1\"}");
            app.Send(Purchase(Pro, "ann"));
            app.WaitFor("analytics: ProductNotFound");
            Assert.Contains("analytics: EnterpriseProductsFailedOrEmpty", app.Output);
        }

        [Theory]
        [InlineData("Android", Pro, "Play Store purchase of " + Pro + " for ann", "ProductPurchasedDirect", "Purchased_pro_monthly")]
        [InlineData("iOS", "com.pelrirel.plp.pro.trial.monthly", "App Store receipt for ann", "ProductPurchasedTrial", "Purchased_pro_trial_monthly")]
        public void Purchase_PaidIsVerifiedWithTheBackendAndThePageIsToldTrue(string platform, string productId, string recorded, string kind, string purchased)
        {
            using var app = new AppRun(platform, backend.RemoteConfig);
            // On iOS the app first asks a y/n question; answering y and waiting for the device
            // tokens lets the purchase start from a settled state.
            if (platform == "iOS")
            {
                app.WaitFor("(y/n)");
                app.Send("y");
                app.WaitFor("injectDeviceTokens(");
            }
            PurchasePaid(app, productId, "ann");
            // The optional backslashes let the match accept the quotes in either escaped or plain
            // form.
            Assert.Matches(@"productPurchased\(\\?'True\\?'\)", app.Output);
            // The token is the 32 characters that follow the store's "paid, token " line.
            var token = app.Output.Split($"store: {productId} paid, token ")[1].Substring(0, 32);
            Assert.Contains($"backend: recorded {recorded}: ", app.Output);
            // The same token must appear after the backend's recorded line, which shows that the
            // store token is the one sent for verification.
            Assert.Contains(token, app.Output.Split("backend: recorded")[1]);
            Assert.Contains($"analytics: ProductPurchased {{\"ItemId\":\"{productId}\"}}", app.Output);
            Assert.Contains($"analytics: {kind} {{\"ItemId\":\"{productId}\"}}", app.Output);
            Assert.Contains($"analytics: {purchased} ", app.Output);
        }

        [Fact]
        public void Purchase_RefusedByTheBackendIsLoggedWithItsMessageAndThePageIsToldFalse()
        {
            using var app = new AppRun(remoteConfig: backend.RemoteConfig);
            // An empty username passes the store but makes the backend reject the verification
            // with BadRequest.
            PurchasePaid(app, Pro, "");
            Assert.Contains("analytics: VerifyPurchaseAndroidEnterpriseFailed {\"ErrorMessage\":" +
                "\"A user name and a receipt or purchase token are required\",\"ErrorDetail\":\"BadRequest\"}", app.Output);
            Assert.Contains("page: JSBridge.Controller.productPurchased('False')", app.Output);
        }

        /// <summary>
        /// Exposes the protected GetWithJsonResponse so that ServiceBase can be called directly.
        /// </summary>
        class TestService : ServiceBase
        {
            public TestService(string apiUrl) : base("TEST", apiUrl) { }

            public Task<ServiceResponse> Get(string path, TimeSpan? timeout = null) => GetWithJsonResponse<ServiceResponse>(path, timeout);
        }

        [Fact]
        public async Task Service_UnauthorizedRaisesSessionExpiredAndALateAnswerIsATimeout()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using var server = builder.Build();
            server.MapGet("/expired", () => Results.Unauthorized());
            // The one-second delay outlasts the 100 ms timeout given below, so that call must give
            // up first.
            server.MapGet("/slow", async () => { await Task.Delay(1000); return Results.Ok(); });
            await server.StartAsync();
            var service = new TestService(server.Urls.First());
            var expired = 0;
            // Counts the OnSessionExpired events, so the assert can check that exactly one fired.
            service.OnSessionExpired += (sender, e) => expired++;

            var response = await service.Get("/expired");
            // Comparing tuples checks the status and the event count in one assert.
            Assert.Equal((false, HttpStatusCode.Unauthorized, 1), (response.WasSuccessful, response.HttpStatusCode, expired));
            response = await service.Get("/slow", TimeSpan.FromMilliseconds(100));
            Assert.Equal((false, HttpStatusCode.RequestTimeout), (response.WasSuccessful, response.HttpStatusCode));
        }
    }
}
