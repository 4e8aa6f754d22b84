/*
 * Integration tests that start a fresh TestApp per test and check, over HTTP or through the
 * sign-in manager, what the library adds to sign-in. They cover the app claims in the cookie
 * principal, the query of the login redirection, the AppAuthorize policy, JWT bearer checks, the
 * WeChat challenge and the claims principal accessor. Each TestApp has its own in-memory database,
 * so no data crosses tests. The settings a test passes override keys of the
 * "ExtendIdentitySettings" section.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace DRALAVAN.Lib.Identity.Family.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task PasswordSignIn_CarriesTheAppClaims()
        {
            // The claims are built at sign-in, so the child and the owned app are stored before
            // LoginAsync.
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");
            var infantId = await app.Users(m => m.AddInfant(new Infant { UserId = user.Id, NickName = "Tom", IsDefault = true }));
            await app.Users(m => m.AddOrUpdateOwnedApp(user.Id, "app1"));

            var claims = await (await app.GetAsync("/me", await app.LoginAsync("alice"))).Content.ReadFromJsonAsync<string[]>();

            Assert.Contains("APP_USER_TENANT=tenant-1", claims);
            Assert.Contains("APP_USER_NICKNAME=Nick alice", claims);
            // This is the owned-app list { "", "app1" } joined with a bar; the list starts with an
            // empty entry.
            Assert.Contains("OWNED_APP=|app1", claims);
            Assert.Contains($"APP_DEFAULT_INFANT={infantId}", claims);
            Assert.Contains("APP_DEFAULT_INFANT_NAME=Tom", claims);
            // The name identifier must appear exactly once, with the user's id as its value.
            Assert.Equal($"{ClaimTypes.NameIdentifier}={user.Id}", Assert.Single(claims, c => c.StartsWith(ClaimTypes.NameIdentifier)));
        }

        [Fact]
        public async Task Principal_WithoutDefaultChild_CarriesEmptyGuidAndName()
        {
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");

            // The principal is built directly by the sign-in manager, in its own scope, with no
            // HTTP request.
            var principal = await app.Scope(sp => sp.GetRequiredService<SignInManager<AppIdentityUser>>().CreateUserPrincipalAsync(user));

            // When there is no default child, the id claim holds Guid.Empty and the name claim
            // holds an empty string.
            Assert.Equal(Guid.Empty.ToString(), principal.FindFirstValue("APP_DEFAULT_INFANT"));
            Assert.Equal("", principal.FindFirstValue("APP_DEFAULT_INFANT_NAME"));
        }

        [Fact]
        public async Task LoginRedirect_CarriesTenantAffAppAndLoginParameters()
        {
            // The second login parameter has no Defaultvalue, so it gets a value only when the
            // request carries one.
            await using var app = await TestApp.StartAsync(new Dictionary<string, string>
            {
                ["ExtendIdentitySettings:EnableLoginRedirectionWithTenant"] = "true",
                ["ExtendIdentitySettings:DefaultTenant"] = "tenant-0",
                ["ExtendIdentitySettings:DefaultAffman"] = "aff-0",
                ["ExtendIdentitySettings:DefaultAppName"] = "app-0",
                ["ExtendIdentitySettings:LoginParameters:0:Key"] = "lang",
                ["ExtendIdentitySettings:LoginParameters:0:Defaultvalue"] = "zh",
                ["ExtendIdentitySettings:LoginParameters:1:Key"] = "src",
            });

            // An anonymous challenge on the Identity cookie scheme redirects to the login page.
            var response = await app.GetAsync("/challenge?scheme=Identity.Application&tenant=t9&src=qr");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            var location = response.Headers.Location.ToString();
            Assert.StartsWith("http://localhost/Account/Login?ReturnUrl=", location);
            // Worked case: tenant t9 comes from the request and overrides tenant-0. aff and app
            // fall back to aff-0 and app-0. lang is absent from the request, so it takes zh. src
            // is present, so it is qr. The parameters follow the configured order.
            Assert.EndsWith("&tenant=t9&aff=aff-0&app=app-0&lang=zh&src=qr", location);
        }

        /// <summary>
        /// Both WeChat provider registrations run, to show that the policy behaves the same under
        /// either.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AppAuthorize_LetsTheSignedInCookieThrough_AndChallengesOthers(bool wechatV2)
        {
            await using var app = await TestApp.StartAsync(new Dictionary<string, string>
            {
                ["ExtendIdentitySettings:UseWechatProviderV2"] = wechatV2.ToString(),
            });
            await app.CreateUserAsync("alice");

            Assert.Equal(HttpStatusCode.OK, (await app.GetAsync("/me", await app.LoginAsync("alice"))).StatusCode);
            // Without a cookie the answer is the cookie scheme's redirect, not a 401.
            Assert.Equal(HttpStatusCode.Redirect, (await app.GetAsync("/me")).StatusCode);
        }

        [Fact]
        public async Task JwtBearer_AcceptsTokensSignedWithTheConfiguredKeyOnly()
        {
            // The token library refuses HMAC-SHA256 keys shorter than 32 bytes, so both keys here
            // are at least that long.
            const string key = "jwt-signing-key-of-at-least-32-bytes!";
            await using var app = await TestApp.StartAsync(new Dictionary<string, string>
            {
                ["ExtendIdentitySettings:EnableJWtAuthentication"] = "true",
                ["ExtendIdentitySettings:JwtIssuerSigningKey"] = key,
            });

            Assert.Equal(HttpStatusCode.OK, await CallWithToken(app, key));
            // A token signed with any other key is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, await CallWithToken(app, "another-signing-key-of-32-bytes-or-more"));
        }

        private static async Task<HttpStatusCode> CallWithToken(TestApp app, string signingKey)
        {
            // The token carries only a name claim, with no issuer, audience or encryption. So a
            // 200 shows that, under these settings, acceptance rests on the signature.
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "alice") }),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256),
            });
            var request = new HttpRequestMessage(HttpMethod.Get, "/bearer");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // /bearer accepts only the Bearer scheme, so no cookie can make this call pass.
            return (await app.Client.SendAsync(request)).StatusCode;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task WeChatChallenge_RedirectsToAuthorizeWithAppId(bool wechatV2)
        {
            await using var app = await TestApp.StartAsync(new Dictionary<string, string>
            {
                ["ExtendIdentitySettings:UseWechatProviderV2"] = wechatV2.ToString(),
            });

            var response = await app.GetAsync("/challenge?scheme=WeChatInternal");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // client_id is the WeChat-internal AppId that TestApp configures. The Internal app
            // type picks the oauth2/authorize endpoint.
            Assert.StartsWith("https://open.weixin.qq.com/connect/oauth2/authorize?client_id=wx-test-app&", response.Headers.Location.ToString());
        }

        [Fact]
        public async Task ClaimsPrincipalAccessor_GivesTheRequestsUser()
        {
            await using var app = await TestApp.StartAsync();
            await app.CreateUserAsync("alice");

            var response = await app.GetAsync("/accessor", await app.LoginAsync("alice"));

            // /accessor answers with the name of the accessor's principal, so this shows the
            // accessor holds the logged-in request's user.
            Assert.Equal("alice", await response.Content.ReadAsStringAsync());
        }
    }
}
