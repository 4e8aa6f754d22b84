/*
 * A small web API that joins the family-identity library to ASP.NET Core and puts EF Core's
 * in-memory database in place of its SQL Server one. It offers endpoints to register and log in,
 * read your claims, add a child, and start a WeChat sign-in. Registration and login go through the
 * library's user manager and the Identity sign-in manager, and login leaves an auth cookie. The
 * /me and /infants endpoints sit behind the "AppAuthorize" policy, so a client has to log in first
 * and send that cookie back. /infants signs the user in again so the cookie's claims name the new
 * default child.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection.Extensions;
using DRALAVAN.Lib.Identity.Family;
using DRALAVAN.Lib.Identity.Family.Service;

var builder = WebApplication.CreateBuilder(args);

// This has to run before the RemoveAll below, because RemoveAll can only drop the database options
// that are already registered.
builder.Services.AddAppIdentity(builder.Configuration, builder.Environment);
builder.Services.AddClaimsManager();

// SQL Server is not on this machine: EF Core's in-memory provider stands in for it. The library's
// UseSqlServer options are replaced here; the store begins transactions, which in-memory ignores.
builder.Services.RemoveAll<IDbContextOptionsConfiguration<AppIdentityContext>>();
// The database name is fixed, so every scope in this process shares one store, and its data is
// lost when the process stops.
builder.Services.ConfigureDbContext<AppIdentityContext>(options => options
    .UseInMemoryDatabase("FamilyIdentityExample")
    .ConfigureWarnings(w => w.Ignore(InMemoryEventId.TransactionIgnoredWarning)));

var app = builder.Build();

// Authentication runs before authorization, so the policies see the principal taken from the
// cookie.
app.UseAuthentication();
app.UseAuthorization();

app.MapPost("/register", async (RegisterRequest request, AppUserManager userManager) =>
{
    // A missing tenant is stored as an empty string rather than null.
    var user = new AppIdentityUser { UserName = request.UserName, NickName = request.NickName, TenantId = request.Tenant ?? "" };
    var result = await userManager.CreateAsync(user, request.Password);
    return result.Succeeded ? Results.Ok(new { user.Id }) : Results.BadRequest(result.Errors);
});

app.MapPost("/login", async (LoginRequest request, SignInManager<AppIdentityUser> signInManager) =>
{
    // isPersistent false gives a session cookie, and lockoutOnFailure false means a wrong password
    // never counts toward lockout.
    var result = await signInManager.PasswordSignInAsync(request.UserName, request.Password, false, false);
    return result.Succeeded ? Results.Ok() : Results.BadRequest(result.ToString());
});

app.MapGet("/me", (ClaimsPrincipal user) =>
    user.Claims.Select(c => new { c.Type, c.Value }))
    .RequireAuthorization("AppAuthorize");

app.MapPost("/infants", async (InfantRequest request, ClaimsPrincipal principal, AppUserManager userManager, SignInManager<AppIdentityUser> signInManager) =>
{
    // GetUserAsync loads the user whose id is in the principal's claims.
    var user = await userManager.GetUserAsync(principal);
    var id = await userManager.AddInfant(new Infant
    {
        UserId = user.Id,
        NickName = request.NickName,
        BirthDate = request.BirthDate,
        IsDefault = true,
        CreatedUTCTime = DateTime.UtcNow,
    });
    // The default child is a claim: sign in again so the cookie carries the new one.
    await signInManager.RefreshSignInAsync(user);
    return Results.Ok(new { id });
}).RequireAuthorization("AppAuthorize");

// The challenge on the WeChatInternal scheme answers with a redirect to WeChat's authorize page.
app.MapGet("/wechat", () => Results.Challenge(authenticationSchemes: new[] { "WeChatInternal" }));

app.Run();

record RegisterRequest(string UserName, string Password, string NickName, string Tenant);
record LoginRequest(string UserName, string Password);
record InfantRequest(string NickName, DateTime BirthDate);
