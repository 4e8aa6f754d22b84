/*
 * Extends the Entity Framework Identity user store with queries and writes for family-account
 * data: user extension records, infants linked to a user, external logins that carry an extra
 * provider key, referral counts and a list of registered apps. Public methods check the
 * cancellation token and disposal first, then work through the shared Context, so all calls on one
 * instance share one change tracker. Reads mostly use no-tracking queries. Writes either save at
 * once, run inside a database transaction, or, as with adding a login, only stage a change for a
 * later save. Some features apply only when the generic user or login type implements an extra
 * interface or matches a concrete app type; otherwise they return null, zero or an empty result,
 * or do nothing.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using DRALAVAN.Lib.Authentication.OAuth2.Wechat;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// Generic store over the user, role, login and infant types. TUserExtends needs a
    /// parameterless constructor because extension rows are built here. Infants are keyed by
    /// TInfantKey and point to their user through a TKey UserId.
    /// </summary>
    public class AppUserStoreBase<TUser, TUserExtends, TRole, TInfant, TContext, TKey, TInfantKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>
    : UserStore<TUser, TRole, TContext, TKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>,
     IAppUserStore<TUser,TUserExtends, TInfant, TUserLogin, TKey, TInfantKey>, IUserStore<TUser>
    where TUser : IdentityUser<TKey>
       where TUserExtends : BaseEntity<TKey>, IUserExtends<TKey>, new()
    
    where TRole : IdentityRole<TKey>
    where TInfant:BaseEntity<TInfantKey>,IInfant<TKey, TInfantKey>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
    where TInfantKey : IEquatable<TInfantKey>
    where TUserClaim : IdentityUserClaim<TKey>, new()
    where TUserRole : IdentityUserRole<TKey>, new()
    where TUserLogin : IdentityUserLogin<TKey>, new()
    where TUserToken : IdentityUserToken<TKey>, new()
    where TRoleClaim : IdentityRoleClaim<TKey>, new()
    {
        private readonly ILogger<AppUserStoreBase<TUser, TUserExtends, TRole, TInfant, TContext, TKey, TInfantKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>> _logger;

        public AppUserStoreBase(TContext context, ILogger<AppUserStoreBase<TUser, TUserExtends, TRole, TInfant, TContext, TKey, TInfantKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>> logger, IdentityErrorDescriber? describer = null) : base(context, describer)
        {
            _logger = logger;
        }
        /// <summary>
        /// Each of these shortcuts looks up the context's set on every access. UsersSet is not
        /// referenced in this class; user queries below go through the inherited Users query
        /// instead.
        /// </summary>
        private DbSet<TUser> UsersSet => Context.Set<TUser>();
        private DbSet<TRole> Roles => Context.Set<TRole>();
        private DbSet<TUserClaim> UserClaims => Context.Set<TUserClaim>();
        private DbSet<TUserRole> UserRoles => Context.Set<TUserRole>();
        private DbSet<TUserLogin> UserLogins => Context.Set<TUserLogin>();
        private DbSet<TUserToken> UserTokens => Context.Set<TUserToken>();
        private DbSet<TInfant> Infants => Context.Set<TInfant>();

        public virtual async Task<IList<TKey>> GetRoleIdsAsync(TUser user, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // The join against Roles keeps only role ids whose role row still exists. A user with
            // no roles gets an empty list, not null.
            IQueryable<TKey> query = from userRole in UserRoles
                                     join role in Roles on userRole.RoleId equals role.Id
                                     where userRole.UserId.Equals(user.Id)
                                     select role.Id;
            return await query.ToListAsync(cancellationToken);
        }
        /// <summary>
        /// 通过第三方平台id和用户loginprofider查找出对应的user
        /// 扩展实现
        /// </summary>
        /// <param name="key"></param>
        /// <param name="provider"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TUser?> GetUserByUserLogin(string key, string provider, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Matches on both ProviderKey and LoginProvider, so the same key under two providers
            // does not collide. The first match is returned, or null if none.
            var query = from user in Users
                        join login in UserLogins on user.Id equals login.UserId
                        where login.ProviderKey == key && login.LoginProvider == provider
                        select user;
            return await query.FirstOrDefaultAsync();
        }
        /// <summary>
        ///  通过提供方key获取对应的user
        /// </summary>
        /// <param name="alterKey"></param>
        /// <param name="provider"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TUser?> GetUserByProviderAlterKey(string alterKey, string provider, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The interface is looked up by its simple name through reflection. A login type
            // without it makes this method log a warning and return null instead of running the
            // query.
            if (typeof(TUserLogin).GetInterface("IWechatOpenUserLogin") == null)
            {
                _logger.LogWarning($"[AppUserStore] {typeof(TUserLogin)} not implementing IWechatOpenUserLogin.Return null.");
                return null;
            }
            // The cast inside the filter lets the query read ProviderAlterKey on the generic login
            // type. Only logins of the given provider are joined, and the first matching user is
            // returned.
            var query = from u in Users
                        join l in this.UserLogins.Where(s => ((IWechatOpenUserLogin)s).ProviderAlterKey.Equals(alterKey) && s.LoginProvider == provider) on u.Id equals l.UserId
                        select u;
            return await query.FirstOrDefaultAsync();
        }

        public async Task<TUser?> GetUserByWechatUnionId(string unionId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Same name-based check as for logins: a user type without IWechatOpenUser makes this
            // method log a warning and return null.
            if (typeof(TUser).GetInterface("IWechatOpenUser") == null)
            {
                _logger.LogWarning($"[AppUserStore] {typeof(TUser)} not implementing IWechatOpenUser.Return null.");
                return null;
            }
            var query = from user in Users
                        where ((IWechatOpenUser)user).WechatUnionId.Equals(unionId)
                        select user;
            return await query.FirstOrDefaultAsync();
        }

        public async Task<TUser?> GetUserWithExtendInfo(TKey userId, string userExtendsInfoPropertyName = "ExtendInformations", CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The navigation is included by its string name, which defaults to
            // "ExtendInformations". The name must match a navigation on TUser or the query fails
            // when it runs. Returns null when no user has that id.
            return await Context.Set<TUser>().Include(userExtendsInfoPropertyName).FirstOrDefaultAsync(s => s.Id.Equals(userId));
        }

        public async Task<IList<TUserExtends>> GetExtendInfoByUser(TKey userId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Rows come back untracked, so editing them has no effect on a later SaveChanges
            // unless they are attached again.
            return await Context.Set<TUserExtends>().Where(s => s.UserId.Equals(userId)).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// 增加用户扩展信息（根据是否匹配扩展名称合并做区分）
        /// </summary>
        /// <param name="data">需要增加的用户扩展信息</param>
        /// <param name="matchExtTypeOnlyOnMerge">用户扩展是否根据名称合并 false为根据名称和值共同匹配合并</param>
        /// <returns></returns>
        public async Task<int> AddOrUpdateExtendInfo(TKey userId, Dictionary<string, string> data, bool useValueSpliter = true, string valueSpliter = "|", bool matchExtTypeOnlyOnMerge = true, bool forceInsert = false, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Builds one extension row per dictionary entry. With the splitter on, "Beijing|home"
            // gives ExtValue "Beijing" and ExtValueAppend "home"; "a|b|c" gives "a" and "b" and
            // the rest is ignored; "x" stays "x" with an empty append. The projection is lazy and
            // runs when the chosen write method enumerates it.
            var entities = data.Select(s =>
            {
                var extValue = s.Value;
                var extValueAppend = "";
                if (useValueSpliter)
                {
                    var parts = extValue.Split(valueSpliter);
                    if (parts.Length > 1)
                    {
                        extValue = parts[0];
                        extValueAppend = parts[1];
                    }
                }
                return new TUserExtends
                {
                    ExtType = s.Key,
                    ExtValue = extValue,
                    ExtValueAppend = extValueAppend,
                    UserId = userId
                };
            });
            int res = 0;

            // forceInsert skips any matching and adds every row as new, whereas the merge path
            // updates existing rows found by the match key.
            if (forceInsert)
            {
                res = await _forceAddUserExtends(entities, cancellationToken);
            }
            else
            {
                res = await _mergeUserExtends(entities, matchExtTypeOnlyOnMerge, cancellationToken);
            }
            return res;
        }
        /// <summary>
        /// 新增或者更新用户扩展信息
        /// </summary>
        /// <param name="data">用户扩展数据</param>
        /// <param name="matchExtTypeOnlyOnMerge">是否根据扩展名合并</param>
        /// <param name="forceInsert">是否强制直接插入</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<int> AddOrUpdateExtendInfo(IEnumerable<TUserExtends> data, bool matchExtTypeOnlyOnMerge = true, bool forceInsert = false, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            int res = 0;
            if (forceInsert)
            {
                res = await _forceAddUserExtends(data, cancellationToken);
            }
            else
            {
                res = await _mergeUserExtends(data, matchExtTypeOnlyOnMerge, cancellationToken);
            }

            return res;
        }

        private async Task<int> _mergeUserExtends(IEnumerable<TUserExtends> entities, bool matchExtTypeOnly = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // match picks the columns that identify an existing row, and update lists the only
            // columns written when a row matches.
            Expression<Func<TUserExtends, object>> match;
            Expression<Func<TUserExtends, TUserExtends, TUserExtends>> update;
            if (matchExtTypeOnly)
            {
                // Matching on user and type only: an existing (user 1, "city", "A") row and an
                // incoming (user 1, "city", "B") give one row with value "B", and its append value
                // is overwritten too.
                match = c => new { c.UserId, c.ExtType };
                update = (dst, src) => new TUserExtends
                {
                    ExtValue = src.ExtValue,
                    ExtValueAppend = src.ExtValueAppend,
                };
            }
            else
            {
                // Matching also on ExtValueAppend: an incoming row for the same type but a
                // different append value finds no match and is inserted as a new row. On a match
                // only ExtValue changes.
                match = c => new { c.UserId, c.ExtType, c.ExtValueAppend };
                update = (dst, src) => new TUserExtends
                {
                    ExtValue = src.ExtValue
                };
            }

            // Runs as one upsert against the database, outside the change tracker, and returns the
            // count the upsert reports.
            return await Context.Set<TUserExtends>().UpsertRange(entities)
            .On(match)
            .WhenMatched(update)
            .RunAsync(cancellationToken);
        }
        /// <summary>
        /// Adds all rows to the tracker, then saves. Because SaveChangesAsync writes every pending
        /// change in the context, any other staged changes are saved here too.
        /// </summary>
        private async Task<int> _forceAddUserExtends(IEnumerable<TUserExtends> entities, CancellationToken cancellationToken = default)
        {
            await Context.Set<TUserExtends>().AddRangeAsync(entities, cancellationToken);
            return await Context.SaveChangesAsync(cancellationToken);
        }

        public async Task<IList<TInfant>> GetInfantsByUser(TKey userId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // All infants of the user, untracked; a user with none gets an empty list.
            var query = Context.Set<TInfant>().Where(s => s.UserId.Equals(userId)).AsNoTracking();
            return await query.ToListAsync();
        }

        public async Task<TInfant> GetInfant(TInfantKey infantId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Returns null when no infant has that id; the result is untracked.
            return await Context.Set<TInfant>().AsNoTracking().FirstOrDefaultAsync(s => s.Id.Equals(infantId));
        }

        public async Task<TInfant> GetDefaultInfantByUser(TKey userId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Returns the first infant flagged as default, or null if the user has none.
            return await Context.Set<TInfant>().Where(s => s.UserId.Equals(userId) && s.IsDefault == true).AsNoTracking().FirstOrDefaultAsync();
        }

        public async Task<bool> IsPhoneNumberConfirmedByUser(TKey userId)
        {
            // True only when the user exists, has a non-empty phone number and that number is
            // marked confirmed; a missing user gives false.
            return await Context.Set<TUser>().AnyAsync(s => s.Id.Equals(userId) &&  !string.IsNullOrEmpty(s.PhoneNumber)  && s.PhoneNumberConfirmed == true);
        }


        public async Task<TInfantKey?> AddInfant(TInfant infant, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The clearing of the old default and the insert of the new infant commit together or
            // not at all.
            using var transaction = Context.Database.BeginTransaction();
            try
            {
                // The new infant is only staged here, so the query in _cancelCurrentDefaultInfant
                // finds the previous default in the database, not this one. Its IsDefault is kept
                // as the caller set it, and the previous default is cleared only for a new default.
                Infants.Add(infant);
                _logger.LogDebug($"ADD_INFANT>CANCEL_DEFAULT_INFANT→userId:{infant.UserId}");
                if (infant.IsDefault)
                {
                    await _cancelCurrentDefaultInfant(infant.UserId);
                }
                // After the save the database-generated key, if any, is set on the entity, so
                // infant.Id is valid to return.
                await Context.SaveChangesAsync();
                transaction.Commit();
                return infant.Id;
            }
            catch (Exception ex)
            {
                _logger.LogError($"{ex}");
                transaction.Rollback();
            }
            return default;
        }

        public async Task<int> EditInfant(TInfant infant, CancellationToken cancellationToken = default, params string[] updatedProperties)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Passing no property names gives an empty array, not null, so only an explicit null
            // takes the full-update path that marks every column modified.
            if (updatedProperties == null)
            {
                Infants.Update(infant);
            }
            else
            {
                // Marks just the named columns as modified. Each name must be a property of
                // TInfant, or EF throws.
                var entry = Context.Entry(infant);
                foreach (var item in updatedProperties)
                {
                    entry.Property(item).IsModified = true;
                }
            }

            return await Context.SaveChangesAsync(cancellationToken);
        }

        public async Task ChangeDefaultInfant(TInfantKey infantId, TKey userId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The handler's changes are saved and committed as one unit.
            using var transaction = Context.Database.BeginTransaction();
            try
            {
                await _changeDefaultInfantHandler(infantId, userId);
                await Context.SaveChangesAsync();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Unlike AddInfant, this rolls back and rethrows, so callers see the failure.
                _logger.LogError($"error occured.\n {ex}");
                transaction.Rollback();
                throw ex;
            }
        }
        #region Private Fx
        /// <summary>
        /// Clears the flag on the first default infant stored for the user. Only one row is
        /// handled, so this relies on a user having at most one default.
        /// </summary>
        private async Task _cancelCurrentDefaultInfant(TKey userId)
        {
            var infant = await Infants.FirstOrDefaultAsync(s => s.IsDefault == true && s.UserId.Equals(userId));
            if (infant != null)
            {
                // A found row whose key equals the type's default value is left unchanged.
                if (!infant.Id.Equals(default(TInfantKey)))
                {
                    infant.IsDefault = false;
                    Infants.Update(infant);
                }
            }

        }

        /// <summary>
        /// Loads the infant only if it belongs to the given user, so an id from another family is
        /// treated as not found.
        /// </summary>
        private async Task<TInfant?> _changeDefaultInfantHandler(TInfantKey? infantId, TKey userId)
        {

            var infant = await this.Infants.FirstOrDefaultAsync(s => s.Id.Equals(infantId) && s.UserId.Equals(userId));
            _logger.LogDebug($"[CHANGE DEFAULT INFANT] infantid: {infantId} userId: {userId}");
            // If the chosen infant is already the default, the clearing step loads the same
            // tracked instance, sets it false, and the next line sets it true again, leaving it
            // unchanged.
            if (infant != null && !infant.Id.Equals(default(TInfantKey)))
            {
                //清除默认
                await _cancelCurrentDefaultInfant(userId);
                infant.IsDefault = true;
                Infants.Update(infant);
            }
            else
            {
                // A missing infant is only logged; the caller still saves and commits, with
                // nothing changed.
                _logger.LogWarning($"[CHANGE DEFAULT INFANT]infant to set not exist.");
            }
            return infant;
        }
        #endregion

        public Task AddAppUserLogin(TUser user, TUserLogin login, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            if (login == null)
            {
                throw new ArgumentNullException(nameof(login));
            }
            // The login is only staged in the tracker; it reaches the database on the next
            // SaveChanges of this context.
            UserLogins.Add(login);
            // The returned task carries no meaning beyond completion.
            return Task.FromResult(false);
        }

        public async Task<IList<TUserLogin>> GetAppLoginAsync(TUser user, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            var id = user.Id;
            // Returns all logins of the user for every provider, untracked.
            var query = this.UserLogins.Where(l => l.UserId.Equals(id)).AsNoTracking();
            return await query.ToListAsync(cancellationToken);
        }

        /// <summary>
        /// affCalucator turns the user id into the stored referral string; the result is the number
        /// of users whose Affman equals it.
        /// </summary>
        public async Task<int> GetAffCountByUser(TKey userId, Func<TKey, string> affCalucator, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The pattern works through interface covariance: it matches only when TUser
            // implements IAffUser<TKey>, and otherwise the count is 0.
            if (Users is IQueryable<IAffUser<TKey>> users)
            {
                var affString = affCalucator(userId);
                _logger.LogInformation(affString);
                return await users.CountAsync((u) => u.Affman.Equals(affString), cancellationToken);
            }
            return 0;
        }

        /// <summary>
        /// Returns the top referrers, at most top entries, ordered by how many users each brought
        /// in.
        /// </summary>
        public async Task<Dictionary<TKey, int>> GetAffCount(Func<string, TKey> affDecryptor, int top = 10, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (Users is IQueryable<IAffUser<TKey>> users)
            {
                // Grouping, counting, ordering and Take run in the database. The key selector
                // affDecryptor runs on the loaded rows; if two stored strings map to the same key,
                // building the dictionary throws.
                return await users.GroupBy(u => u.Affman)
                           .Select(g => new { GroupId = g.Key, Count = g.Count() })
                           .OrderByDescending(s => s.Count)
                           .Take(top)
                           .ToDictionaryAsync(g => affDecryptor(g.GroupId), g => g.Count);
            }
            return new Dictionary<TKey, int>();
        }

        #region Private Action
        /// <summary>
        /// Writes the new key to the user's union id and to all of that user's logins for the
        /// provider in one transaction. A null user only commits an empty transaction.
        /// </summary>
        private async Task _updateProviderAlterKeyByUser(TUser user, string provider, string alterKey, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            using var transaction = Context.Database.BeginTransaction();
            try
            {
                if (user != null)
                {
                    // Only the union id column is marked modified, so other user fields are not
                    // written.
                    if (user is AppIdentityUser appUser)
                    {
                        appUser.WechatUnionId = alterKey;
                        Context.Entry(user).Property(p => (p as IWechatOpenUser)!.WechatUnionId).IsModified = true;
                    }
                    // The logins are updated only when the login type can hold an AppUserLogin.
                    if (typeof(TUserLogin).IsAssignableFrom(typeof(AppUserLogin)))
                    {
                        // Loaded with tracking, so the changes to ProviderAlterKey are picked up
                        // by the save below.
                        var loginsToUpdate = this.UserLogins.Where(s => s.UserId.Equals(user.Id) && s.LoginProvider == provider);
                        foreach (var login in loginsToUpdate)
                        {
                            if (login is AppUserLogin appLogin)
                            {
                                appLogin.ProviderAlterKey = alterKey;
                                Context.Entry(login).Property(p => (p as IWechatOpenUserLogin)!.ProviderAlterKey).IsModified = true;
                            }
                        }
                    }
                }
                await Context.SaveChangesAsync();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Failures are logged and rolled back without rethrowing; callers get a completed
                // task either way.
                _logger.LogError($"error occured.\n {ex}");
                transaction.Rollback();
            }
        }
        #endregion

        public async Task UpdateProviderAlterKeyByUser(TKey userId, string provider, string alterKey, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The work runs only when TUser is AppIdentityUser or one of its base types. A user id
            // that matches no user passes null on, and nothing is changed.
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {
                var user = await Users.FirstOrDefaultAsync(u => u.Id.Equals(userId));
                await this._updateProviderAlterKeyByUser(user!, provider, alterKey, cancellationToken);
            }
        }

        public async Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {
                // The user is found through the external login, then updated like
                // UpdateProviderAlterKeyByUser; if no login matches, nothing changes.
                var result = await this.GetUserByUserLogin(providerKey, provider, cancellationToken);
                await this._updateProviderAlterKeyByUser(result!, provider, alterKey, cancellationToken);
            }
        }

        private async Task<string> _addOrUpdateOwnedApp(AppIdentityUser user, string appId)
        {

            // RegisterChannel is a "|"-joined list. Starting from null, adding "app1" gives
            // "|app1", and adding "app2" then gives "|app1|app2". Presence is tested against each
            // entry of the list. An unknown user gives null.
            if (user == null)
            {
                return null;
            }
            var userRegisterAppsStr = user.RegisterChannel ?? "";
            // A change is saved only when the app is new; otherwise the current list is returned
            // and nothing is written.
            if (!userRegisterAppsStr.Split('|').Contains(appId))
            {
                userRegisterAppsStr = $"{userRegisterAppsStr}|{appId}";
                user.RegisterChannel = userRegisterAppsStr;
                Context.Entry(user).Property(p => p.RegisterChannel).IsModified = true;
                await Context.SaveChangesAsync();
            }
            return userRegisterAppsStr;
        }
        /// <summary>
        /// Returns the updated "|"-joined list, null if the user is not found, or an empty string
        /// when TUser does not qualify.
        /// </summary>
        public async Task<string> AddOrUpdateOwnedAppToUser(TKey userId, string appId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {

                // FindAsync returns an already tracked user without a query if there is one, so
                // the later modification applies to that instance.
                var user = await Context.Set<TUser>().FindAsync(userId);

                // The cast goes through object because TUser cannot be cast straight to
                // AppIdentityUser.
                return await this._addOrUpdateOwnedApp((AppIdentityUser)(object)user!, appId);
            }
            return "";
        }

        /// <summary>
        /// Same as AddOrUpdateOwnedAppToUser, but finds the user through an external login. If no
        /// login matches, null is returned.
        /// </summary>
        public async Task<string> AddOrUpdateOwnedAppToUserByExternalLogin(string providerkey, string provider, string appId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {

                var result = await this.GetUserByUserLogin(providerkey, provider);

                return await this._addOrUpdateOwnedApp((AppIdentityUser)(object)result!, appId);
            }
            return "";
        }
    }
}
