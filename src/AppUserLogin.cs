/*
 * Extends the Identity external-login row with ProviderAlterKey, which the context bounds to 450
 * characters, and with a creation time.
 */
using Microsoft.AspNetCore.Identity;
using System;
using DRALAVAN.Lib.Data;
using DRALAVAN.Lib.Entity;


namespace DRALAVAN.Lib.Identity.Family
{
    public class AppUserLogin : IdentityUserLogin<Guid>,IWechatOpenUserLogin,ICreatedUTCTime,IAggregateRoot
    {
        public string  ProviderAlterKey { get; set; }
        public DateTime CreatedUTCTime { get; set; }
    }
}
