/*
 * Extends ASP.NET Core Identity's user manager with app-level lookups and writes for users,
 * external logins, extended info, infants, aff counts and owned apps. Nearly every method forwards
 * to the one store given to the constructor, which the base class also uses. Most calls pass the
 * manager's CancellationToken. Methods from AddAppUserLoginAsync on call ThrowIfDisposed first.
 * AddAppUserLoginAsync follows the base add-login flow: it rejects a login already bound to
 * someone, writes through the store, then saves via UpdateUserAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DRALAVAN.Lib.Core.Extensions;
using DRALAVAN.Lib.Data.PagedList;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    public class AppUserManager : AspNetUserManager<AppIdentityUser>
    {
        /// <summary>
        /// Holds the store under its full app interface so the extra store methods can be called.
        /// The base class sees the same object only through the standard Identity store interfaces.
        /// </summary>
        private readonly IAppUserStore<AppIdentityUser, AppIdentityUserExtendInfo, Infant, AppUserLogin, Guid, Guid> _appUserStore;

        public AppUserManager(
            IAppUserStore<AppIdentityUser, AppIdentityUserExtendInfo, Infant, AppUserLogin, Guid, Guid> store,
            IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<AppIdentityUser> passwordHasher,
            IEnumerable<IUserValidator<AppIdentityUser>> userValidators,
            IEnumerable<IPasswordValidator<AppIdentityUser>> passwordValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            IServiceProvider services,
            ILogger<AppUserManager> logger)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
            // This is the same instance passed to base, so base operations and these app methods
            // work against one store.
            _appUserStore = store;
        }

        public async Task<AppIdentityUser> GetUserByWechatUnionId(string unionId)
        {
            return await _appUserStore.GetUserByWechatUnionId(unionId, CancellationToken);
        }

        public async Task<AppIdentityUser> GetUserByProviderAlterKey(string alterKey, string provider)
        {
            return await _appUserStore.GetUserByProviderAlterKey(alterKey, provider, CancellationToken);
        }

        public async Task<AppIdentityUser> GetUserByUserLogin(string key, string provider)
        {
            return await _appUserStore.GetUserByUserLogin(key, provider, CancellationToken);
        }

        public async Task<AppIdentityUser?> GetUserWithExtendInfo(Guid userId)
        {
            // Passes the literal "ExtendInformations" as the property name and, unlike most calls
            // here, no cancellation token.
            return await _appUserStore.GetUserWithExtendInfo(userId, userExtendsInfoPropertyName: "ExtendInformations");
        }

        public async Task<IList<AppIdentityUserExtendInfo>> GetExtendInfo(Guid userId)
        {
            return await _appUserStore.GetExtendInfoByUser(userId, CancellationToken);
        }

        /// <summary>
        /// Adds a fixed true as the third argument ahead of the caller's options. The spliter
        /// default "|" is the same character AddOrUpdateOwnedApp splits on.
        /// </summary>
        public async Task<int> AddOrUpdateExtendInfo(Guid userId, Dictionary<string, string> data, string spliter = "|", bool matchExtTypeOnlyOnMerge = true, bool forceInsert = false)
        {
            return await _appUserStore.AddOrUpdateExtendInfo(userId, data, true, spliter, matchExtTypeOnlyOnMerge, forceInsert, CancellationToken);
        }

        public async Task<int> AddOrUpdateExtendInfo(IEnumerable<AppIdentityUserExtendInfo> data, bool matchExtTypeOnlyOnMerge = true, bool forceInsert = false)
        {
            return await _appUserStore.AddOrUpdateExtendInfo(data, matchExtTypeOnlyOnMerge, forceInsert, CancellationToken);
        }

        public async Task<IList<Infant>> GetInfantsByUser(Guid userId)
        {
            return await _appUserStore.GetInfantsByUser(userId, CancellationToken);
        }

        public async Task<Infant> GetInfant(Guid infantId)
        {
            return await _appUserStore.GetInfant(infantId, CancellationToken);
        }

        public async Task<Infant> GetDefaultInfantByUser(Guid userId)
        {
            return await _appUserStore.GetDefaultInfantByUser(userId, CancellationToken);
        }
        public async Task<bool> IsPhoneNumberConfirmedAsync(Guid userId)
        {
            // No cancellation token is passed here.
            return await _appUserStore.IsPhoneNumberConfirmedByUser(userId);
        }

        public async Task<Guid> AddInfant(Infant infant)
        {
            // The owner must exist before the infant is stored. FindByIdAsync takes a string id,
            // so the Guid is converted. If no user is found, nothing is inserted and an
            // ArgumentException is thrown.
            if (await _appUserStore.FindByIdAsync(infant.UserId.ToString(), CancellationToken) != null)
            {
                return await _appUserStore.AddInfant(infant, CancellationToken);
            }
            throw new ArgumentException("用户不存在");
        }

        public async Task<int> EditInfant(Infant infant, params string[] updatedProperties)
        {
            // Passes no cancellation token. Because updatedProperties is params, calling with no
            // names sends an empty array.
            return await _appUserStore.EditInfant(infant, updatedProperties: updatedProperties);
        }

        public async Task<Guid> ChangeDefaultInfant(Guid infantId, Guid userId)
        {
            await _appUserStore.ChangeDefaultInfant(infantId, userId, CancellationToken);

            // Returns the argument itself, not a value read back from the store.
            return infantId;
        }

        /// <summary>
        /// 除了框架提供的基础用户信息以外,
        /// 该方法允许额外添加对 App 级别登录用户/提供者的支持
        /// <para>
        /// 请访问<see href="https://github.com/aspnet/Identity"/>了解原生主要功能.
        /// </para>
        /// </summary>
        /// <returns>ASP.NET框架用来描述用户操作是否成功的 <see cref="IdentityResult"/> 对象</returns>
        public async Task<IdentityResult> AddAppUserLoginAsync(AppIdentityUser user, AppUserLogin login)
        {
            // The disposal check runs before the argument checks, so a disposed manager throws
            // ObjectDisposedException even when given nulls. login is checked before user.
            ThrowIfDisposed();
            if (login == null)
            {
                throw new ArgumentNullException(nameof(login));
            }
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // Uses the base FindByLoginAsync on provider and key. Any match fails, even when the
            // match is this same user, and the store is left untouched.
            var existingUser = await FindByLoginAsync(login.LoginProvider, login.ProviderKey);
            if (existingUser != null)
            {
                Logger.LogWarning(4, "AddLogin for user failed because it was already associated with another user.");
                return IdentityResult.Failed(ErrorDescriber.LoginAlreadyAssociated());
            }
            // The app login is written first. UpdateUserAsync then runs the user validators and
            // saves the user, and its IdentityResult becomes the result.
            await _appUserStore.AddAppUserLogin(user, login, CancellationToken);
            return await UpdateUserAsync(user);
        }

        /// <summary>
        /// 除了框架提供的基础用户信息以外,
        /// 该方法允许获取 App 级别的用户/提供者的登录凭证
        /// <para>
        /// 请访问<see href="https://github.com/aspnet/Identity"/>了解原生主要功能.
        /// </para>
        /// </summary>
        /// <returns>App 级别的用户/提供者的登录凭证</returns>
        public async Task<IList<AppUserLogin>> GetAppLoginsAsync(AppIdentityUser user)
        {
            ThrowIfDisposed();
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // Reads the app-level logins straight from the store; nothing is cached on the
            // manager.
            return await _appUserStore.GetAppLoginAsync(user, CancellationToken);
        }

        /// <summary>
        /// 获取当前用户推广的用户数量
        /// </summary>
        /// <param name="userId">当前用户的标识</param>
        /// <param name="affCalucator">生成推广码的计算器</param>
        /// <returns>推广的用户数量</returns>
        public async Task<int> GetAffUserCount(Guid userId, Func<Guid, string> affCalucator)
        {
            ThrowIfDisposed();

            // affCalucator turns a user id into a code string, and the store uses it to count
            // users linked to that code.
            return await _appUserStore.GetAffCountByUser(userId, affCalucator, CancellationToken);
        }

        public async Task<Dictionary<Guid, int>> GetAffCountTop(Func<string, Guid> affDecryptor, int top = 10)
        {
            ThrowIfDisposed();

            // affDecryptor maps a code string back to a Guid. At most top entries are requested,
            // 10 by default. No cancellation token is passed.
            return await _appUserStore.GetAffCount(affDecryptor, top);
        }

        public async Task UpdateProviderAlterKeyByUser(Guid userId, string provider, string alterKey)
        {
            ThrowIfDisposed();
            // Locates the user by id, in contrast to UpdateProviderAlterKeyByExternalLogin, which
            // locates the user by provider key.
            await _appUserStore.UpdateProviderAlterKeyByUser(userId, provider, alterKey, CancellationToken);
        }

        public async Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey)
        {
            ThrowIfDisposed();
            await _appUserStore.UpdateProviderAlterKeyByExternalLogin(providerKey, provider, alterKey, CancellationToken);
        }

        public async Task<string[]?> AddOrUpdateOwnedApp(Guid userId, string appId)
        {
            ThrowIfDisposed();
            // The store returns one delimited string, which is split on '|'. For example, "a|b"
            // becomes ["a","b"]. A null result stays null because of ?.
            return (await _appUserStore.AddOrUpdateOwnedAppToUser(userId, appId, CancellationToken))?.Split('|');
        }

        public async Task<string[]?> AddOrUpdateOwnedAppFromExternalLogin(string providerKey, string provider, string appId)
        {
            ThrowIfDisposed();
            // Same splitting as AddOrUpdateOwnedApp, but the user is located through the external
            // login's provider key and provider.
            return (await _appUserStore.AddOrUpdateOwnedAppToUserByExternalLogin(providerKey, provider, appId, CancellationToken))?.Split('|');
        }

        public async Task<IPagedList<AppIdentityUser>> GetPagedUsers(int pageIndex = 1, int pageSize = 10, int indexFrom = 1)
        {
            ThrowIfDisposed();
            // Users is the base queryable, which throws NotSupportedException if the store is not
            // queryable. The page arguments are passed through unchanged to the paging extension.
            return await Users.ToPagedListAsync(pageIndex, pageSize, indexFrom, CancellationToken);
        }
    }
}
