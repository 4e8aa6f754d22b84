/*
 * Closes the generic JWT authentication service over the app's user type, Guid key, sign-in
 * manager and user manager so it can be injected by its concrete type; AddAppIdentity registers it
 * as transient.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

using DRALAVAN.Lib.Identity.Family.Configuration;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    public class AppJwtAuthenticationService : AppJwtAuthenticationServiceBase<AppIdentityUser, Guid, AppSignInManager<AppIdentityUser, Guid, AppUserManager>, AppUserManager>
    {
        /// <summary>
        /// IOptionsSnapshot re-reads the bound identity options for each scope instead of fixing
        /// them at startup.
        /// </summary>
        public AppJwtAuthenticationService(IOptionsSnapshot<AppIdentityOptions<AppIdentityUser>> identityOption, AppSignInManager<AppIdentityUser, Guid, AppUserManager> signinManager, AppUserManager userManager, ILogger<AppJwtAuthenticationService> logger) : base(identityOption, signinManager, userManager, logger)
        {
        }
    }
}
