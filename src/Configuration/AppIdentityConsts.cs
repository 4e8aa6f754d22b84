/*
 * Holds compile-time constants shared by the identity library: default JWT key strings, claim type
 * names for tenant, default infant, nickname and owned app, table names for the user, role, infant
 * and extension entities, and a default token lifetime.
 */
namespace DRALAVAN.Lib.Identity.Family.Configuration
{
    public static class AppIdentityConsts
    {
        public const string DefaultJwtIssuerSigningKey = "REPLACE_WITH_JWT_SIGNING_KEY";
        public const string DefaultJwtEncryptionKey = "REPLACE_ENC_KEY_";

        /// <summary>
        /// Claim type names; being const, their values are copied into calling assemblies when
        /// those are compiled, so changing one needs every caller rebuilt.
        /// </summary>
        public const string IdentityTenantClaim = "APP_USER_TENANT";
        public const string IdentityUserDefaultInfantClaim = "APP_DEFAULT_INFANT";
        public const string IdentityUserDefaultInfantNameClaim = "APP_DEFAULT_INFANT_NAME";
        public const string IdentityUserNickNameClaim = "APP_USER_NICKNAME";
        public const string IdentityUserOwnedAppClaim = "OWNED_APP";

        /// <summary>
        /// Table name strings for the user and role sets, followed by those for roles, claims,
        /// logins, tokens, infants and user extensions.
        /// </summary>
        public const string IdentityUserTable = "AppUser";
        public const string IdentityRoleTable = "AppRole";

        public const string IdentityUserRoleTable = "AppUserRoles";
        public const string IdentityUserClaimTable = "AppUserClaims";
        public const string IdentityUserLoginTable = "AppUserLogins";
        public const string IdentityUserTokenTable = "AppUserTokens";
        public const string IdentityRoleClaimTable = "AppRoleClaims";
        public const string IdentityUserInfantTable = "AppInfant";
        public const string IdentityUserExtendInfoTable = "AppUserExtends";
        public const long DefaultJwtTokenExpiresIn = 7200;
    }
}
