/*
 * Declares the read-only settings of an identity setup for users of type TUser: user filters,
 * phone confirmation and lockout, EULA version, tenant and affiliate defaults, password rules, JWT
 * issuing, validation and encryption switches, and login redirection parameters. Every member is
 * get-only, so each implementer decides how the values are supplied.
 */
using System.Collections.Generic;

namespace DRALAVAN.Lib.Identity.Family.Configuration
{
    /// <summary>
    /// Identity Settings of AIS
    /// </summary>
    public interface IAppIdentityOptions<TUser> where TUser : class
    {
        /// <summary>
        /// 用户过滤条件
        /// </summary>
        AppUserFilterOption<TUser> UserFilters { get;  }

        /// <summary>
        /// 等到登录期间再完成手机验证
        /// </summary>
        bool EnsurePhoneNumberConfirmation { get; }

        long LockoutTime { get; } 

        /// <summary>
        /// 版本号
        /// </summary>
        int EulaVersion { get; }
        bool EnableLoginRedirectionWithTenant { get; }

        string DefaultTenant { get; }

        string DefaultAffman { get; }

        /// <summary>
        /// These six password settings match, name for name, the fields of ASP.NET Core Identity's
        /// PasswordOptions.
        /// </summary>
        bool PasswordRequireNonAlphanumeric { get; }
        bool PasswordRequireUppercase { get; }
        bool PasswordRequireLowercase { get; }
        bool PasswordRequireDigit { get; }
        int PasswordRequiredLength { get; }
        int PasswordRequiredUniqueChars { get; }

        /// <summary>
        /// AppIdentityConsts declares DefaultJwtIssuerSigningKey and DefaultJwtEncryptionKey under
        /// the same names as the two key settings here.
        /// </summary>
        bool EnableJWtAuthentication { get; }
        string JwtIssuerSigningKey { get; }
        string JwtEncryptionKey { get; }
        string JwtAudience { get; }
        string JwtIssuer { get; }
        bool JwtValidateIssuer { get; }
        bool JwtValidateAudience { get; }
        bool EnableJwtEncryption { get; }
        /// <summary>
        /// The property has no setter, but a List is returned, so callers can still add or remove
        /// entries.
        /// </summary>
        List<LoginParameterRedirectionConfig> LoginParameters { get; } 
    }  
}
