/*
 * Declares two WeChat contracts: a user carrying an open-platform union id, and a login carrying
 * an alternate provider key.
 */
namespace DRALAVAN.Lib.Identity.Family
{
    public interface IWechatOpenUser
    {
        string WechatUnionId { get; set; }
    }

    public interface IWechatOpenUserLogin
    {
        /// <summary>
        /// 微信openId或开放平台unionId是否已被修改。
        /// 用户关联公众号后,通过搜索公众号登录小程序时出现
        /// </summary>
        string ProviderAlterKey { get; set; }
    }
}
