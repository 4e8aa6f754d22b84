using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace DRALAVAN.Lib.Identity.Family.Configuration
{
    /// <summary>
    /// Bound from the "ExtendIdentitySettings" section; a key the section leaves out keeps the
    /// default given here.
    /// </summary>
    public class AppIdentityOptions<TUser> : IAppIdentityOptions<TUser> where TUser : class
    {
        private static readonly PasswordOptions DefaultPassword = new PasswordOptions();

        public AppUserFilterOption<TUser> UserFilters { get; set; }
        public bool EnsurePhoneNumberConfirmation { get; set; }
        public long LockoutTime { get; set; }
        public int EulaVersion { get; set; }
        public bool EnableLoginRedirectionWithTenant { get; set; }
        public string DefaultTenant { get; set; }
        public string DefaultAffman { get; set; }
        /// <summary>
        /// The app parameter of the login redirection.
        /// </summary>
        public string DefaultAppName { get; set; }
        /// <summary>
        /// Registers the WeChat sign-in through AddWeixin instead of AddWeChat.
        /// </summary>
        public bool UseWechatProviderV2 { get; set; }

        public bool PasswordRequireNonAlphanumeric { get; set; } = DefaultPassword.RequireNonAlphanumeric;
        public bool PasswordRequireUppercase { get; set; } = DefaultPassword.RequireUppercase;
        public bool PasswordRequireLowercase { get; set; } = DefaultPassword.RequireLowercase;
        public bool PasswordRequireDigit { get; set; } = DefaultPassword.RequireDigit;
        public int PasswordRequiredLength { get; set; } = DefaultPassword.RequiredLength;
        public int PasswordRequiredUniqueChars { get; set; } = DefaultPassword.RequiredUniqueChars;

        public bool EnableJWtAuthentication { get; set; }
        public string JwtIssuerSigningKey { get; set; } = AppIdentityConsts.DefaultJwtIssuerSigningKey;
        public string JwtEncryptionKey { get; set; } = AppIdentityConsts.DefaultJwtEncryptionKey;
        public string JwtAudience { get; set; }
        public string JwtIssuer { get; set; }
        public bool JwtValidateIssuer { get; set; }
        public bool JwtValidateAudience { get; set; }
        public bool EnableJwtEncryption { get; set; }
        public List<LoginParameterRedirectionConfig> LoginParameters { get; set; }
    }

    /// <summary>
    /// One extra query parameter of the login redirection: the request's value for Key, else
    /// Defaultvalue.
    /// </summary>
    public class LoginParameterRedirectionConfig
    {
        public string Key { get; set; }
        public string Defaultvalue { get; set; }
    }

    /// <summary>
    /// 用户过滤条件
    /// </summary>
    public class AppUserFilterOption<TUser> where TUser : class
    {
    }
}
