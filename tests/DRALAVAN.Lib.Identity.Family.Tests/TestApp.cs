/*
 * A test host that boots the library as a real app would, on ASP.NET Core's TestServer, with a
 * private in-memory database per instance. It maps small endpoints for login, claims, bearer,
 * challenge and accessor checks, and callers reach them through Client. Helpers run user-manager
 * calls in their own DI scope and pass the sign-in cookie along by hand. The usual order is
 * StartAsync, CreateUserAsync, LoginAsync for a cookie, then GetAsync with that cookie, with
 * disposal stopping the host.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using DRALAVAN.Lib.Identity.Family.Service;

namespace DRALAVAN.Lib.Identity.Family.Tests
{
    /// <summary>
    /// A web host joined to the library as a host app joins it: AddAppIdentity, AddClaimsManager,
    /// authentication and authorization, on a test server, with EF Core's in-memory provider in
    /// place of SQL Server.
    /// </summary>
    public sealed class TestApp : IAsyncDisposable
    {
        /// <summary>
        /// This meets Identity's default password rules: an uppercase letter, a lowercase letter, a
        /// digit, a symbol and at least six characters.
        /// </summary>
        public const string Password = "Passw0rd!";

        private readonly WebApplication _app;

        public HttpClient Client { get; }

        private TestApp(WebApplication app)
        {
            _app = app;
            // The test client sends its requests in-process to the test server, with no network.
            Client = app.GetTestClient();
        }

        public static async Task<TestApp> StartAsync(Dictionary<string, string> settings = null)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            // The WeChat challenge test expects this AppId as client_id.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["WeChat-internal:AppId"] = "wx-test-app",
                ["WeChat-internal:AppSecret"] = "wx-test-secret",
                ["WeChat-internal:CallbackPath"] = "/signin-wechat",
                ["WeChat-internal:AppType"] = "Internal",
            });
            // This source is added later, so a caller's keys override any identical keys above.
            builder.Configuration.AddInMemoryCollection(settings ?? new Dictionary<string, string>());
            builder.Services.AddAppIdentity(builder.Configuration, builder.Environment);
            builder.Services.AddClaimsManager();
            // A new database name per instance keeps each test's users apart.
            var database = Guid.NewGuid().ToString();
            builder.Services.RemoveAll<IDbContextOptionsConfiguration<AppIdentityContext>>();
            builder.Services.ConfigureDbContext<AppIdentityContext>(options => options
                .UseInMemoryDatabase(database)
                .ConfigureWarnings(w => w.Ignore(InMemoryEventId.TransactionIgnoredWarning)));

            var app = builder.Build();
            app.UseAuthentication();
            app.UseAuthorization();
            // The user name and password come from the query string.
            app.MapPost("/login", async (string user, string password, SignInManager<AppIdentityUser> signIn) =>
                (await signIn.PasswordSignInAsync(user, password, false, false)).Succeeded ? Results.Ok() : Results.BadRequest());
            // Each claim comes back as a "type=value" string, the form the claim assertions
            // compare against.
            app.MapGet("/me", (ClaimsPrincipal user) => user.Claims.Select(c => $"{c.Type}={c.Value}"))
                .RequireAuthorization("AppAuthorize");
            app.MapGet("/bearer", () => "ok")
                .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer" });
            // The scheme named in the query is challenged directly, which lets tests see its
            // redirect.
            app.MapGet("/challenge", (string scheme) => Results.Challenge(authenticationSchemes: new[] { scheme }));
            app.MapGet("/accessor", (ClaimsPrincipalAccessor accessor, DefaultAppClaimsManager claimsManager, AppJwtAuthenticationService jwt) =>
                accessor.ClaimsPrincipal.Identity?.Name ?? "");
            // The host starts before the client is handed out, so the first request finds it
            // running.
            await app.StartAsync();
            return new TestApp(app);
        }

        /// <summary>
        /// Runs one call in a scope of its own, as one request would.
        /// </summary>
        public Task<T> Users<T>(Func<AppUserManager, Task<T>> call) =>
            Scope(services => call(services.GetRequiredService<AppUserManager>()));

        /// <summary>
        /// Wraps the call so it returns 0, which lets it reuse the generic overload's scope
        /// handling.
        /// </summary>
        public Task Users(Func<AppUserManager, Task> call) => Users(async m => { await call(m); return 0; });

        public async Task<T> Scope<T>(Func<IServiceProvider, Task<T>> call)
        {
            // The scope and its scoped services end once the awaited call returns. So each helper
            // call gets a fresh context and reads earlier writes back from the store.
            using var scope = _app.Services.CreateScope();
            return await call(scope.ServiceProvider);
        }

        public Task<AppIdentityUser> CreateUserAsync(string userName, Action<AppIdentityUser> set = null) => Users(async m =>
        {
            // The "Nick " prefix and tenant-1 are the values the claims test expects.
            var user = new AppIdentityUser { UserName = userName, NickName = "Nick " + userName, TenantId = "tenant-1" };
            // set runs before CreateAsync, so its values are stored with the user.
            set?.Invoke(user);
            var result = await m.CreateAsync(user, Password);
            // When creation fails, the assertion message lists the error codes.
            Assert.True(result.Succeeded, string.Join(", ", result.Errors.Select(e => e.Code)));
            return user;
        });

        /// <summary>
        /// Signs in through the sign-in manager and gives back the application cookie.
        /// </summary>
        public async Task<string> LoginAsync(string userName)
        {
            // The password is escaped so its reserved characters survive the query string.
            var response = await Client.PostAsync($"/login?user={userName}&password={Uri.EscapeDataString(Password)}", null);
            response.EnsureSuccessStatusCode();
            // Keeps only the name=value part of the one "app-auth" cookie. For example,
            // "app-auth=abc; path=/; httponly" becomes "app-auth=abc". Single throws if there is
            // not exactly one such cookie.
            return response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("app-auth=")).Split(';')[0];
        }

        public Task<HttpResponseMessage> GetAsync(string path, string cookie = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (cookie != null)
            {
                // The cookie is put on each request by hand.
                request.Headers.Add("Cookie", cookie);
            }
            return Client.SendAsync(request);
        }

        public async ValueTask DisposeAsync()
        {
            // The host is stopped before it is disposed.
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
