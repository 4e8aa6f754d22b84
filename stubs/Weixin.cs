// Stand-in for DRALAVAN.Lib.Authentication.OAuth2.Weixin, the maker's second WeChat sign-in, which
// cannot be had here: a plain OAuth scheme on ASP.NET Core's own OAuthHandler, with WeChat's
// endpoints as defaults.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Authentication.OAuth2.Weixin
{
    public class WeixinOptions : OAuthOptions
    {
        public WeixinOptions()
        {
            AuthorizationEndpoint = "https://open.weixin.qq.com/connect/qrconnect";
            TokenEndpoint = "https://api.weixin.qq.com/sns/oauth2/access_token";
            UserInformationEndpoint = "https://api.weixin.qq.com/sns/userinfo";
        }
    }

    public static class WeixinAuthenticationExtensions
    {
        public static AuthenticationBuilder AddWeixin(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<WeixinOptions> configureOptions)
            => builder.AddOAuth<WeixinOptions, OAuthHandler<WeixinOptions>>(authenticationScheme, displayName, configureOptions);
    }
}
