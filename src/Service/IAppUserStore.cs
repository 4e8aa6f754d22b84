/*
 * Extends the ASP.NET Core Identity user store with lookups and writes for external logins, user
 * extension rows, infants, affiliate counts and owned apps. It is generic over the user,
 * extension, infant and login entity types plus the user and infant key types. The new()
 * constraint lets implementations create extension rows themselves, and the infant type must carry
 * its owning user key. Most members are async and take an optional cancellation token.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using DRALAVAN.Lib.Data;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// AIStore操作接口
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <typeparam name="TUserExtends"></typeparam>
    /// <typeparam name="TInfant"></typeparam>
    /// <typeparam name="TUserLogin"></typeparam>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TInfantKey"></typeparam>
    public interface IAppUserStore<TUser, TUserExtends, TInfant, TUserLogin, TKey, TInfantKey>
        : IUserStore<TUser>
        where TUser : IdentityUser<TKey>
        where TUserExtends : BaseEntity<TKey>, IUserExtends<TKey>, new()
        where TInfant : BaseEntity<TInfantKey>, IInfant<TKey, TInfantKey>
        where TUserLogin : IdentityUserLogin<TKey> 
        where TKey : IEquatable<TKey> 
        where TInfantKey : IEquatable<TInfantKey>
    {  
        /// <summary>
        /// Finds the user behind an external login, given its provider key and provider name.
        /// </summary>
        Task<TUser> GetUserByUserLogin(string key, string provider, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same lookup as GetUserByUserLogin, but matched on the provider's alternate key, which
        /// the UpdateProviderAlterKey methods set.
        /// </summary>
        Task<TUser> GetUserByProviderAlterKey(string alterKey, string provider, CancellationToken cancellationToken = default);

        /// <summary>
        /// Finds a user by WeChat union id rather than through a login row.
        /// </summary>
        Task<TUser> GetUserByWechatUnionId(string unionId, CancellationToken cancellationToken = default);

        Task<IList<TKey>> GetRoleIdsAsync(TUser user, CancellationToken cancellationToken = default);

        /// <summary>
        /// userExtendsInfoPropertyName names the property that holds the extension rows loaded with
        /// the user; it defaults to ExtendInformations.
        /// </summary>
        Task<TUser> GetUserWithExtendInfo(TKey userId, string userExtendsInfoPropertyName = "ExtendInformations", CancellationToken cancellationToken = default);

        Task<IList<TUserExtends>> GetExtendInfoByUser(TKey userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Dictionary form: each pair becomes extension data for userId; useValueSpliter and
        /// valueSpliter, which defaults to a pipe, govern value splitting; matchExtTypeOnlyOnMerge
        /// and forceInsert govern matching against existing rows.
        /// </summary>
        Task<int> AddOrUpdateExtendInfo(TKey userId, Dictionary<string, string> data, bool useValueSpliter = true, string valueSpliter = "|", bool matchExtTypeOnlyOnMerge = true, bool forceInsert = false, CancellationToken cancellationToken = default);
        Task<int> AddOrUpdateExtendInfo(IEnumerable<TUserExtends> data, bool matchExtTypeOnlyOnMerge = true, bool forceInsert = false, CancellationToken cancellationToken = default);

        Task<IList<TInfant>> GetInfantsByUser(TKey userId, CancellationToken cancellationToken = default);
        Task<TInfant> GetInfant(TInfantKey infantId, CancellationToken cancellationToken = default);
        Task<TInfant> GetDefaultInfantByUser(TKey userId, CancellationToken cancellationToken = default);
        Task<TInfantKey> AddInfant(TInfant infant, CancellationToken cancellationToken = default);
        /// <summary>
        /// Because updatedProperties is a params array after an optional token, a caller who passes
        /// property names must also pass the cancellation token in front of them.
        /// </summary>
        Task<int> EditInfant(TInfant infant, CancellationToken cancellationToken = default, params string[] updatedProperties);
        /// <summary>
        /// Takes the user id as well as the infant id, so the IsDefault flag can be moved among one
        /// user's infants.
        /// </summary>
        Task ChangeDefaultInfant(TInfantKey infantId, TKey userId, CancellationToken cancellationToken = default);

        Task AddAppUserLogin(TUser user, TUserLogin login, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other queries here, this one takes no cancellation token.
        /// </summary>
        Task<bool> IsPhoneNumberConfirmedByUser(TKey userId);
        Task<IList<TUserLogin>> GetAppLoginAsync(TUser user, CancellationToken cancellationToken = default);

        /// <summary>
        /// affCalucator turns userId into a string, and the result is a single int for that user.
        /// </summary>
        Task<int> GetAffCountByUser(TKey userId, Func<TKey, string> affCalucator, CancellationToken cancellationToken = default);

        /// <summary>
        /// affDecryptor maps in the other direction, from a string to TKey, so the counts can be
        /// keyed by user id; top defaults to 10.
        /// </summary>
        Task<Dictionary<TKey, int>> GetAffCount(Func<string, TKey> affDecryptor, int top = 10, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets the alternate provider key for one provider, found either by user id or, in the
        /// next method, by an existing login's provider key.
        /// </summary>
        Task UpdateProviderAlterKeyByUser(TKey userId, string provider, string alterKey, CancellationToken cancellationToken = default);

        Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey, CancellationToken cancellationToken = default);

        /// <summary>
        /// 更新或附加Owned App信息。
        /// 对于已有此应用的用户，直接返回已有应用，否则将应用添加到用户
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="appId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>返回原有的appid或userid(如未设置过)</returns>
        Task<string> AddOrUpdateOwnedAppToUser(TKey userId, string appId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 更新或附加Owned App信息。
        /// 对于已有此应用的用户，直接返回已有应用，否则将应用添加到用户
        /// </summary>
        /// <param name="providerkey"></param>
        /// <param name="provider"></param>
        /// <param name="appId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>返回原有的appid或userid(如未设置过)</returns>
        Task<string> AddOrUpdateOwnedAppToUserByExternalLogin(string providerkey, string provider, string appId, CancellationToken cancellationToken = default);
    }
}
