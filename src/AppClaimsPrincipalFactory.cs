/*
 * Builds the claims identity for a signed-in AppIdentityUser on top of ASP.NET Core Identity's
 * default claims. The base factory adds its user and role claims first. The default infant's id
 * and name are then looked up through AppUserManager, followed by tenant, nickname and
 * register-channel claims. Finally the NameIdentifier claim is replaced with the user's Id.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DRALAVAN.Lib.Identity.Family.Configuration;
using DRALAVAN.Lib.Identity.Family.Service;

namespace DRALAVAN.Lib.Identity.Family
{
    public class AppClaimsPrincipalFactory:UserClaimsPrincipalFactory<AppIdentityUser,AppIdentityRole>
    {
        public AppClaimsPrincipalFactory(
         AppUserManager userManager,
         RoleManager<AppIdentityRole> roleManager,
         IOptions<IdentityOptions> optionsAccessor)
   : base(userManager, roleManager, optionsAccessor)
        {
        }

        /// <summary>
        /// 重写生成 Claim 的逻辑
        /// </summary>
        protected override async Task<ClaimsIdentity> GenerateClaimsAsync(AppIdentityUser user)
        {
            var claims = await base.GenerateClaimsAsync(user);

            #region InitUser Claim

            // The constructor hands an AppUserManager to the base, so this pattern gives typed
            // access to GetDefaultInfantByUser.
            if (UserManager is AppUserManager manager)
            {
                var defaultInfant = await manager.GetDefaultInfantByUser(user.Id);
                // When the user has no default infant, both claims are still added: the id falls
                // back to the string form of Guid.Empty and the name to an empty string.
                string infantId = defaultInfant?.Id.ToString() ?? Guid.Empty.ToString();
                string infantName = defaultInfant?.NickName ?? String.Empty;
                claims.AddClaim(new Claim(AppIdentityConsts.IdentityUserDefaultInfantClaim, infantId));
                claims.AddClaim(new Claim(AppIdentityConsts.IdentityUserDefaultInfantNameClaim, infantName));
            }

            #endregion

            // Claim rejects a null value, so NickName and RegisterChannel are coalesced to empty
            // strings; TenantId is passed unchanged.
            claims.AddClaims(new List<Claim>()
        {
            new (AppIdentityConsts.IdentityTenantClaim, user.TenantId),
            new (AppIdentityConsts.IdentityUserNickNameClaim, user.NickName??""),
            new (AppIdentityConsts.IdentityUserOwnedAppClaim, user.RegisterChannel??""),
        });


            // Only the first NameIdentifier claim found is removed, then the user's Id is added,
            // so the identity ends with a NameIdentifier set to user.Id.
            Claim? nameIdentifierClaim = claims.FindFirst(ClaimTypes.NameIdentifier);
            if (nameIdentifierClaim is not null)
            {
                claims.RemoveClaim(nameIdentifierClaim);
            }

            //nameidentifier 添加userid
            claims.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));

            return claims;
        }
    
    }
}
