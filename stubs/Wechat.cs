// Stand-in for DRALAVAN.Lib.Authentication.OAuth2.Wechat, the maker's WeChat sign-in, which cannot
// be had here. It is a plain OAuth scheme on ASP.NET Core's own OAuthHandler: a challenge redirects
// to the WeChat authorize endpoint with the app id as client_id. CallbackUrl, UseCachedStateDataFormat
// and the state-data formatter cache are kept as settings only.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Authentication.OAuth2.Wechat
{
    public enum WechatAppType
    {
        Web,
        Internal,
    }

    public class WechatOptions : OAuthOptions
    {
        private WechatAppType _appType;

        public WechatOptions()
        {
            AppType = WechatAppType.Internal;
            TokenEndpoint = "https://api.weixin.qq.com/sns/oauth2/access_token";
            UserInformationEndpoint = "https://api.weixin.qq.com/sns/userinfo";
        }

        public string AppId { get => ClientId; set => ClientId = value; }

        public string AppSecret { get => ClientSecret; set => ClientSecret = value; }

        public string CallbackUrl { get; set; }

        public bool UseCachedStateDataFormat { get; set; }

        /// <summary>
        /// Web signs in by QR code; Internal inside the WeChat app.
        /// </summary>
        public WechatAppType AppType
        {
            get => _appType;
            set
            {
                _appType = value;
                AuthorizationEndpoint = value == WechatAppType.Web
                    ? "https://open.weixin.qq.com/connect/qrconnect"
                    : "https://open.weixin.qq.com/connect/oauth2/authorize";
            }
        }
    }

    public static class WechatAuthenticationExtensions
    {
        public static AuthenticationBuilder AddWeChat<TKey, TUser>(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<WechatOptions> configureOptions)
            => builder.AddOAuth<WechatOptions, OAuthHandler<WechatOptions>>(authenticationScheme, displayName, configureOptions);

        public static IServiceCollection AddWechatStateDataFormatterCache(this IServiceCollection services, string[] authenticationSchemes) => services;
    }
}
