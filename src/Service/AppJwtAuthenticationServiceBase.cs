using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using DRALAVAN.Lib.Identity.Family.Configuration;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// Base of the JWT authentication service; it is handed the per-scope identity options, the
    /// sign-in and user managers and a logger.
    /// </summary>
    public abstract class AppJwtAuthenticationServiceBase<TUser, TKey, TSignInManager, TUserManager>
        where TUser : IdentityUser<TKey>
        where TKey : IEquatable<TKey>
        where TSignInManager : SignInManager<TUser>
        where TUserManager : UserManager<TUser>
    {
        protected AppJwtAuthenticationServiceBase(IOptionsSnapshot<AppIdentityOptions<TUser>> identityOption, TSignInManager signinManager, TUserManager userManager, ILogger logger)
        {
        }
    }
}
