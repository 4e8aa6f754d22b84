using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// Sign-in manager that takes the app's own user manager, so sign-in and the claims factory
    /// share it.
    /// </summary>
    public class AppSignInManager<TUser, TKey, TUserManager> : SignInManager<TUser>
        where TUser : IdentityUser<TKey>
        where TKey : IEquatable<TKey>
        where TUserManager : UserManager<TUser>
    {
        public AppSignInManager(TUserManager userManager, IHttpContextAccessor contextAccessor, IUserClaimsPrincipalFactory<TUser> claimsFactory, IOptions<IdentityOptions> optionsAccessor, ILogger<SignInManager<TUser>> logger, IAuthenticationSchemeProvider schemes, IUserConfirmation<TUser> confirmation)
            : base(userManager, contextAccessor, claimsFactory, optionsAccessor, logger, schemes, confirmation)
        {
        }
    }
}
