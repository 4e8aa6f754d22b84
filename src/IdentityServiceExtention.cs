/*
 * Wires up the app's user system in dependency injection. AddAppIdentity reads the
 * ExtendIdentitySettings section once, at startup, into an options object; that copy decides which
 * WeChat provider is registered, whether JWT bearer is added and how login redirects are built,
 * while the same section is also bound for IOptions consumers. It registers the SQL Server
 * identity context, the authentication schemes, the ASP.NET Core Identity stack with the app's own
 * store and managers, the "AppAuthorize" policy, and the password, lockout and cookie rules.
 * AddClaimsManager separately registers the claims manager and the accessor it reads the current
 * principal through.
 */
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

using DRALAVAN.Lib.Authentication.OAuth2.Wechat;
using DRALAVAN.Lib.Authentication.OAuth2.Weixin;
using DRALAVAN.Lib.Identity.Family.Configuration;
using DRALAVAN.Lib.Identity.Family.Service;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Hosting;

namespace DRALAVAN.Lib.Identity.Family
{
    /// <summary>
    /// 用户体系启用扩展
    /// </summary>
    public static class IdentityServiceExtention
    {
        /// <summary>
        /// Name looked up with GetConnectionString, so it refers to an entry under
        /// ConnectionStrings, not a full connection string.
        /// </summary>
        private const string DEFAULT_CONNECTION_STRING = "IdentityConnection";
        /// <summary>
        /// Configuration section bound to AppIdentityOptions both for injected options and for the
        /// startup-time copy used below.
        /// </summary>
        private const string DEFAULT_IDENTITY_EXT_CONFIG_KEY = "ExtendIdentitySettings";
        /// <summary>
        /// 注册声明管理服务
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddClaimsManager(this IServiceCollection services)
        {
            services.AddScoped<ClaimsPrincipalAccessor>();//ClaimsPrincipal accessor service
            // Resolving this needs AppUserManager and AppSignInManager, which AddAppIdentity
            // registers, so both extensions must be called; their order does not matter because
            // resolution happens per request.
            services.AddScoped<DefaultAppClaimsManager>();
            return services;
        }
        /// <summary>
        /// 启用用户体系服务
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <param name="env"></param>
        /// <param name="connectionStringKey"></param>
        /// <param name="identityCookieName"></param>
        /// <returns></returns>
        public static IServiceCollection AddAppIdentity(this IServiceCollection services, IConfiguration configuration, IHostEnvironment env, string connectionStringKey = DEFAULT_CONNECTION_STRING, string identityCookieName = "app-auth")
        {
            services.AddOptions();

            //扩展配置
            var identityExtConfigSection = configuration.GetSection(DEFAULT_IDENTITY_EXT_CONFIG_KEY);
            // Binds the section for consumers such as AppJwtAuthenticationService, which read it
            // through IOptionsSnapshot.
            services.Configure<AppIdentityOptions<AppIdentityUser>>(identityExtConfigSection);
            // Separate one-time copy: the lambdas below capture this object, so scheme choices,
            // JWT keys and redirect defaults keep their startup values even if configuration
            // changes later.
            var identityOption = identityExtConfigSection?.Get<AppIdentityOptions<AppIdentityUser>>();

            // Get returns null when the section is absent, so every switch then falls back to the
            // option type's defaults.
            if (identityOption == null)
            {
                identityOption = new AppIdentityOptions<AppIdentityUser>();
            }

            // Pooled contexts, at most 1024 kept for reuse; the empty lambda passes no SQL
            // Server-specific options.
            services.AddDbContextPool<AppIdentityContext>(options => options.UseSqlServer(configuration.GetConnectionString(connectionStringKey), _ => { }), 1024);

            //添加wechat stateDataFormatter缓存
            string wechatAuthenticationScheme = "WeChat";//微信认证类型
            // The state-data cache is registered only for the older provider, the branch that sets
            // UseCachedStateDataFormat; it covers the Web, Internal and bare "WeChat" scheme
            // names.
            if (!identityOption.UseWechatProviderV2)
            {
                services.AddWechatStateDataFormatterCache(new[] {
                    $"{wechatAuthenticationScheme}{WechatAppType.Web}",
                    $"{wechatAuthenticationScheme}{WechatAppType.Internal}",
                    wechatAuthenticationScheme,
                });
            }

            // Every scheme below is added to this one builder; AddIdentity later adds the Identity
            // cookie schemes.
            var authenticationBuilder = services.AddAuthentication();

            //添加wechat第三方认证
            if (identityOption.UseWechatProviderV2)
            {
                //  app内使用微信
                // Scheme name is "WeChat" plus the enum name, for example "WeChatInternal"; it
                // must stay equal to the name listed in the AppAuthorize policy.
                authenticationBuilder.AddWeixin($"{wechatAuthenticationScheme}{WechatAppType.Internal}", "微信内置", wechatOptions =>
                {
                    // All four values are read when the scheme's options are first built; a
                    // missing key leaves the property null.
                    wechatOptions.CallbackPath = configuration["WeChat-internal:CallbackPath"];
                    wechatOptions.ClientId = configuration["WeChat-internal:AppId"];
                    wechatOptions.ClientSecret = configuration["WeChat-internal:AppSecret"];
                    // A completed WeChat login is signed into Identity's external cookie, not
                    // straight into the application cookie.
                    wechatOptions.SignInScheme = IdentityConstants.ExternalScheme;

                    //  app内认证不带appid就需要替换为app认证网址 此处网址并未使用包文档中的appid参数拼接模式
                    wechatOptions.AuthorizationEndpoint = "https://open.weixin.qq.com/connect/oauth2/authorize";

                    // IsEssential lets the correlation cookie be written even when cookie consent
                    // has not been given, which the OAuth round trip needs to match its callback;
                    // SameAsRequest marks it Secure only on HTTPS requests.
                    wechatOptions.CorrelationCookie.IsEssential = true;
                    wechatOptions.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    wechatOptions.CorrelationCookie.HttpOnly = true;

                    // Runs only to log in Development and returns a completed task, so it never
                    // alters the received ticket.
                    wechatOptions.Events.OnTicketReceived = context =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug("----------------------WeChat.Events.OnTicketReceived------------------");
                            logger.LogDebug(context.Principal?.Identity?.Name ?? "");
                        }
                        return Task.CompletedTask;
                    };
                    // Same pattern for ticket creation: debug logging of the new identity's name
                    // in Development, with no change to the identity.
                    wechatOptions.Events.OnCreatingTicket = context =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug("----------------------WeChat.Events.OnCreatingTicket------------------");
                            logger.LogDebug(context.Identity?.Name ?? "");
                        }
                        return Task.CompletedTask;
                    };

                });
            }
            else
            {
                // Older provider, typed with the Guid key and AppIdentityUser; it registers the
                // same "WeChatInternal" scheme name, so exactly one of the two branches supplies
                // it.
                authenticationBuilder.AddWeChat<Guid, AppIdentityUser>($"{wechatAuthenticationScheme}{WechatAppType.Internal}", "微信内置", wechatOptions =>
                {
                    wechatOptions.CallbackPath = configuration["WeChat-internal:CallbackPath"];
                    wechatOptions.CallbackUrl = configuration["WeChat-internal:CallbackUrl"];
                    wechatOptions.AppId = configuration["WeChat-internal:AppId"];
                    wechatOptions.AppSecret = configuration["WeChat-internal:AppSecret"];
                    // Enum.Parse throws when AppType is missing or is not a WechatAppType name;
                    // this surfaces when the scheme's options are first built, not at startup.
                    wechatOptions.AppType = Enum.Parse<WechatAppType>(configuration["WeChat-internal:AppType"]);
                    // Relies on the state-data formatter cache registered above for this same
                    // branch.
                    wechatOptions.UseCachedStateDataFormat = true;
                    wechatOptions.SignInScheme = IdentityConstants.ExternalScheme;

                    wechatOptions.CorrelationCookie.IsEssential = true;
                    wechatOptions.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    wechatOptions.CorrelationCookie.HttpOnly = true;

                    // Same Development-only logging handlers as in the other branch.
                    wechatOptions.Events.OnTicketReceived = context =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug("----------------------WeChat.Events.OnTicketReceived------------------");
                            logger.LogDebug(context.Principal?.Identity?.Name ?? "");
                        }
                        return Task.CompletedTask;
                    };
                    wechatOptions.Events.OnCreatingTicket = context =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug("----------------------WeChat.Events.OnCreatingTicket------------------");
                            logger.LogDebug(context.Identity?.Name ?? "");
                        }
                        return Task.CompletedTask;
                    };
                });
            }


            // The "Bearer" scheme exists only when this switch is on.
            if (identityOption.EnableJWtAuthentication)
            {
                //增加Jwt认证方案处理
                authenticationBuilder.AddJwtBearer("Bearer", options =>
                {
                    // SaveToken keeps the raw token in the authentication properties after
                    // validation.
                    options.SaveToken = true;
                    options.RequireHttpsMetadata = false;

                    // ClockSkew of zero removes the default five-minute grace: a token expiring at
                    // 12:00:00 is rejected at 12:00:01. The signing key is the UTF-8 bytes of the
                    // configured string, and GetBytes throws on null when these options are built.
                    var tokenValidationParameters = new TokenValidationParameters()
                    {
                        ValidateIssuer = identityOption.JwtValidateIssuer,
                        ValidateAudience = identityOption.JwtValidateAudience,
                        ValidAudience = identityOption.JwtAudience,
                        ValidIssuer = identityOption.JwtIssuer,
                        ClockSkew = TimeSpan.Zero,
                        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(identityOption.JwtIssuerSigningKey))
                    };
                    // 解密
                    if (identityOption.EnableJwtEncryption)
                    {
                        // The decryption key is set only when encryption is enabled, so tokens are
                        // then expected to be encrypted with this UTF-8 key.
                        tokenValidationParameters.TokenDecryptionKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(identityOption.JwtEncryptionKey));
                    }
                    options.TokenValidationParameters = tokenValidationParameters;
                });
            }

            //配置
            services.Configure<PasswordHasherOptions>(options =>
            {
                // New hashes use the Identity V3 format.
                options.CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV3;
            });

            // Exposes the app store under its own interface, scoped per request, for code that
            // needs the extended user, infant and login operations; the same store type is also
            // given to Identity through AddUserStore below.
            services.AddScoped<IAppUserStore<AppIdentityUser, AppIdentityUserExtendInfo, Infant, AppUserLogin, Guid, Guid>, AppUserStoreBase<AppIdentityUser, AppIdentityUserExtendInfo, AppIdentityRole, Infant, AppIdentityContext, Guid, Guid, IdentityUserClaim<Guid>, IdentityUserRole<Guid>, AppUserLogin, IdentityUserToken<Guid>, IdentityRoleClaim<Guid>>>();

            //添加AppIdentity
            services.AddIdentity<AppIdentityUser, AppIdentityRole>()
                .AddRoles<AppIdentityRole>()
                .AddEntityFrameworkStores<AppIdentityContext>()
                .AddUserStore<AppUserStoreBase<AppIdentityUser, AppIdentityUserExtendInfo, AppIdentityRole, Infant, AppIdentityContext, Guid, Guid, IdentityUserClaim<Guid>, IdentityUserRole<Guid>, AppUserLogin, IdentityUserToken<Guid>, IdentityRoleClaim<Guid>>>()
                .AddUserManager<AppUserManager>()
                .AddSignInManager<AppSignInManager<AppIdentityUser, Guid, AppUserManager>>()
                .AddRoleManager<AspNetRoleManager<AppIdentityRole>>()
                .AddDefaultTokenProviders()
                .AddClaimsPrincipalFactory<AppClaimsPrincipalFactory>();

            // Transient, so each resolution gets a new instance that reads options through its
            // scoped snapshot.
            services.AddTransient<AppJwtAuthenticationService>();

            //authorize policy
            services.AddAuthorization(options =>
            {
                //Policy=AppAuthorize authentication
                options.AddPolicy("AppAuthorize", policy =>
                     {
                         // An endpoint using this policy accepts a principal from the application
                         // cookie, the external cookie or the WeChat scheme.
                         policy.AuthenticationSchemes.Add(IdentityConstants.ApplicationScheme);
                         policy.AuthenticationSchemes.Add(IdentityConstants.ExternalScheme);
                         // This name must match the scheme name built in the WeChat branches
                         // above.
                         policy.AuthenticationSchemes.Add($"{wechatAuthenticationScheme}{WechatAppType.Internal}");
                         // Any authenticated principal from those schemes passes; no claim or role
                         // is checked.
                         policy.RequireAuthenticatedUser();
                     });
            });

            //配置
            services.Configure<IdentityOptions>(options =>
            {
                //是否包含数字.
                options.Password.RequireDigit = identityOption.PasswordRequireDigit;
                //是否包括小写字母.
                options.Password.RequireLowercase = identityOption.PasswordRequireLowercase;
                //是否包括非字母或数字字符.
                options.Password.RequireNonAlphanumeric = identityOption.PasswordRequireNonAlphanumeric;
                //是否包括大写字母
                options.Password.RequireUppercase = identityOption.PasswordRequireUppercase;
                //密码字符串的最小长度.
                options.Password.RequiredLength = identityOption.PasswordRequiredLength;
                //密码中所需要的唯一字符（即规定你的密码中要有不重复的字符个数，增加密码破解难度）.
                options.Password.RequiredUniqueChars = identityOption.PasswordRequiredUniqueChars;

                // Lockout settings 账户被锁定前允许失败的尝试次数
                //锁定时间为 5 分钟
                options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(5);

                //在 8 次失败尝试后锁定用户帐户
                options.Lockout.MaxFailedAccessAttempts = 8;

                //允许新用户被锁定
                options.Lockout.AllowedForNewUsers = true;


                // Sign-in needs no confirmed account, email or phone number.
                options.SignIn.RequireConfirmedAccount = false;
                options.SignIn.RequireConfirmedEmail = false;
                options.SignIn.RequireConfirmedPhoneNumber = false;


                //允许用户名中用的字符（其他字符被认为是非法字符）
                //限制用户名附加允许特殊字符，认证时至少用户字符名作情况考虑
                options.User.AllowedUserNameCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._@+$";

                //是否需要唯一Email
                options.User.RequireUniqueEmail = false;
            });

            // Cookies and login..
            services.ConfigureApplicationCookie(options =>
            {
                //用户体系授权(签发)cookie配置信息
                options.Cookie.Name = identityCookieName;
                // HttpOnly keeps the cookie out of script, IsEssential writes it regardless of
                // consent, and SameAsRequest sets Secure only on HTTPS.
                options.Cookie.HttpOnly = true;
                options.Cookie.IsEssential = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                options.ExpireTimeSpan = TimeSpan.FromHours(1);//可自定义、应该与acess_token有效期一致，或后续web-api(用户体系服务)按需调整认证过期时间刷新identity

                // Used by the default redirects and, when the tenant option is on, as the base of
                // context.RedirectUri in the custom handler.
                options.LoginPath = "/Account/Login";
                options.AccessDeniedPath = "/Account/AccessDenied";

                // When this switch is off the cookie handler's default login redirect is kept
                // unchanged.
                if (identityOption.EnableLoginRedirectionWithTenant)
                {
                    //调转相关处理
                    options.Events.OnRedirectToLogin = context =>
                    {
                        //默认添加tenant、aff、app参数
                        var redirectUri = context.RedirectUri;
                        // Appends key=value, URL-encoded, to the running redirectUri and returns
                        // it; the value comes from the current request's query string, or from
                        // defaultValue when that is absent or empty. For example, a request
                        // without tenant and a DefaultTenant of "t1" gets tenant=t1 appended.
                        string AppendLoginParameter(string key, string defaultValue)
                        {
                            var separator = context.RedirectUri.Contains("?") ? "&" : "?";
                            var value = context.Request.Query[key].ToString();
                            if (string.IsNullOrEmpty(value))
                            {
                                value = defaultValue;
                            }
                            redirectUri = $"{redirectUri}{separator}{key}={System.Net.WebUtility.UrlEncode(value)}";
                            return redirectUri;
                        }
                        // tenant, aff and app are always appended, in this order, before any extra
                        // parameters.
                        redirectUri = AppendLoginParameter("tenant", identityOption.DefaultTenant);
                        redirectUri = AppendLoginParameter("aff", identityOption.DefaultAffman);
                        redirectUri = AppendLoginParameter("app", identityOption.DefaultAppName);

                        // A null or empty list adds nothing; each extra parameter with a null
                        // default is appended with an empty value.
                        if (identityOption.LoginParameters != null && identityOption.LoginParameters.Count > 0)
                        {
                            foreach (var item in identityOption.LoginParameters)
                            {
                                redirectUri = AppendLoginParameter(item.Key, item.Defaultvalue ?? string.Empty);
                            }
                        }

                        // Replacing OnRedirectToLogin replaces the default redirect, so the
                        // handler must issue it itself.
                        context.Response.Redirect(redirectUri);
                        return Task.CompletedTask;
                    };
                }

            });
            return services;
        }
    }
}

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// Closes the generic claims manager over the app's user, Guid key and managers so it can be
    /// registered and injected by its concrete type; it only forwards its dependencies to the base.
    /// </summary>
    public class DefaultAppClaimsManager : AppClaimsManager<AppIdentityUser, Guid, AppUserManager, AppSignInManager<AppIdentityUser, Guid, AppUserManager>>
    {
        public DefaultAppClaimsManager(ClaimsPrincipalAccessor currentPrincipalAccessor, AppUserManager userManager, AppSignInManager<AppIdentityUser, Guid, AppUserManager> signInManager, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
            : base(currentPrincipalAccessor, userManager, signInManager, env)
        {

        }
    }



    /// <summary>
    /// Message is the claim type followed by " can not be reassigned", for example "role can not be
    /// reassigned".
    /// </summary>
    public class ClaimCantBeReassignedException : Exception
    {
        public ClaimCantBeReassignedException(string claimType) : base(claimType + " can not be reassigned")
        {
        }
    }

    /// <summary>
    /// 当前登录用户信息声明主体访问器
    /// </summary>
    public class ClaimsPrincipalAccessor
    {
        /// <summary>
        /// Needs IHttpContextAccessor to be registered by the host; AddClaimsManager does not add
        /// it.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// 当前登录用户信息声明主体访问器
        /// </summary>
        /// <param name="httpContextAccessor"></param>
        public ClaimsPrincipalAccessor(IHttpContextAccessor httpContextAccessor)
        {
            // The principal is read on every access, not stored; outside a request HttpContext is
            // null and reading ClaimsPrincipal then throws NullReferenceException.
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// 当前登录用户声明主体
        /// </summary>
        /// <returns></returns>
        public ClaimsPrincipal ClaimsPrincipal => _httpContextAccessor.HttpContext.User;
    }
}
