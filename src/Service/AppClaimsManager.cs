using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// Base of the scoped claims manager that AddClaimsManager registers; it is handed the current
    /// principal's accessor, the user and sign-in managers and the host environment.
    /// </summary>
    public abstract class AppClaimsManager<TUser, TKey, TUserManager, TSignInManager>
        where TUser : IdentityUser<TKey>
        where TKey : IEquatable<TKey>
        where TUserManager : UserManager<TUser>
        where TSignInManager : SignInManager<TUser>
    {
        protected AppClaimsManager(ClaimsPrincipalAccessor currentPrincipalAccessor, TUserManager userManager, TSignInManager signInManager, IWebHostEnvironment env)
        {
        }
    }
}
