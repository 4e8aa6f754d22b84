/*
 * Extends the Entity Framework Core Identity user store with several extra jobs: finding users by
 * external login, WeChat union id or alternate provider key; managing the infants owned by a user,
 * one of them marked default; counting affiliates; and keeping a '|'-joined list of registered app
 * ids. Most public methods check cancellation and disposal first, then work through DbSets taken
 * from the shared Context. Infant reads are untracked, while writes go through the same Context
 * and are saved either directly or inside a database transaction. Both methods that switch the
 * default infant use one private handler that only stages changes, so they save and commit after
 * it. Optional capabilities are checked at run time against the user and login types, and when a
 * type lacks them the methods return null, zero or an empty result, or do nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using DRALAVAN.Lib.Authentication.OAuth2.Wechat.Contracts.Model;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    using Microsoft.AspNetCore.Identity;
    using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
    using DRALAVAN.Lib.Authentication.OAuth2.Wechat.Contracts;
    using DRALAVAN.Lib.Authentication.OAuth2.Wechat;

    /// <summary>
    /// The infant queries below read Id, UserId and IsDefault on TInfant, and infants share the one
    /// Context with the identity tables, so infant and user changes can go into the same
    /// transaction.
    /// </summary>
    public class AppUserStoreBase<TUser, TRole, TInfant, TContext, TKey, TInfantKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>
        : UserStore<TUser, TRole, TContext, TKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>,
        IAppUserStore<TUser, TInfant, TUserLogin, TKey, TInfantKey>,
        IUserStore<TUser>,
        IDisposable
        where TUser : IdentityUser<TKey>
        where TRole : IdentityRole<TKey>
        where TInfant : DRALAVAN.Lib.Entity.BaseEntity<TInfantKey>, IInfant<TKey, TInfantKey>
        where TContext : DbContext
        where TKey : IEquatable<TKey>
        where TInfantKey : IEquatable<TInfantKey>
        where TUserClaim : IdentityUserClaim<TKey>, new()
        where TUserRole : IdentityUserRole<TKey>, new()
        where TUserLogin : IdentityUserLogin<TKey>, new()
        where TUserToken : IdentityUserToken<TKey>, new()
        where TRoleClaim : IdentityRoleClaim<TKey>, new()
    {
        /// <summary>
        /// Used for warnings when an optional interface is missing, for a debug trace of
        /// default-infant changes and for errors caught by the transactional methods.
        /// </summary>
        private readonly ILogger<AppUserStoreBase<TUser, TRole, TInfant, TContext, TKey, TInfantKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>> _logger;

        /// <summary>
        /// Context and describer go to the base UserStore; only the logger is kept here.
        /// </summary>
        public AppUserStoreBase(TContext context, ILogger<AppUserStoreBase<TUser, TRole, TInfant, TContext, TKey, TInfantKey, TUserClaim, TUserRole, TUserLogin, TUserToken, TRoleClaim>> logger, IdentityErrorDescriber? describer = null)
            : base(context, describer)
        {
            _logger = logger;
        }

        #region attributes
        /// <summary>
        /// Each property calls Context.Set on every access, so all queries here run against the
        /// same Context and change tracker as the base store.
        /// </summary>
        private DbSet<TUser> UsersSet { get { return Context.Set<TUser>(); } }
        private DbSet<TRole> Roles { get { return Context.Set<TRole>(); } }
        private DbSet<TUserClaim> UserClaims { get { return Context.Set<TUserClaim>(); } }
        private DbSet<TUserRole> UserRoles { get { return Context.Set<TUserRole>(); } }
        private DbSet<TUserLogin> UserLogins { get { return Context.Set<TUserLogin>(); } }
        private DbSet<TUserToken> UserTokens { get { return Context.Set<TUserToken>(); } }
        private DbSet<TInfant> Infants { get { return Context.Set<TInfant>(); } } 
        #endregion
        /// <summary>
        /// Get roleIds associated with the specified <paramref name="user"/>.
        /// </summary>
        /// <param name="user">The user whose role IDs should be retrieved.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="Task{TResult}"/> that contains the roles the user is a member of.</returns>
        public virtual async Task<IList<TKey>> GetRoleIdsAsync(TUser user, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // Joining to Roles keeps only the ids of role links that have a matching role row.
            var userId = user.Id;
            var query = from userRole in UserRoles
                        join role in Roles on userRole.RoleId equals role.Id
                        where userRole.UserId.Equals(userId)
                        select role.Id;
            return await query.ToListAsync(cancellationToken);
        }
        /// <summary>
        /// Return the first user with specific user login provider and key/openId
        /// </summary>
        public async Task<TUser> GetUserByUserLogin(string key, string provider, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // Inner join of users with the logins matching both provider key and provider name;
            // with several matches FirstOrDefault picks one with no ordering, and no match gives
            // null.
            return await Users
                .Join(UserLogins.Where(s => s.ProviderKey == key && s.LoginProvider == provider), user => user.Id, login => login.UserId, (user, login) => user)
                .FirstOrDefaultAsync();
        }

        public async Task<TUser> GetUserByProviderAlterKey(string alterKey, string provider, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // GetInterface looks the interface up by name at run time; the filter below casts each
            // login to IWechatOpenUserLogin, so a login type without it gets a warning and a null
            // result instead.
            if(typeof(TUserLogin).GetInterface("IWechatOpenUserLogin")==null)
            {
                _logger.LogWarning($"[AppUserStore] {typeof(TUserLogin)} not implementing IWechatOpenUserLogin.Return null.");
                return default(TUser);
            }
            // Same join as GetUserByUserLogin, but matched on the alternate key stored on the
            // login instead of ProviderKey.
            return await Users
                .Join(UserLogins.Where(s => ((IWechatOpenUserLogin)s).ProviderAlterKey.Equals(alterKey) && s.LoginProvider == provider), user => user.Id, login => login.UserId, (user, login) => user)
                .FirstOrDefaultAsync();
        }

        public async Task<TUser> GetUserByWechatUnionId(string unionId,CancellationToken cancellationToken=default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // Same run-time guard as above, applied to the user type because the filter casts
            // users to IWechatOpenUser for the union id.
            if (typeof(TUser).GetInterface("IWechatOpenUser") == null)
            {
                _logger.LogWarning($"[AppUserStore] {typeof(TUser)} not implementing IWechatOpenUser.Return null.");
                return default(TUser);
            }
            return await Users.Where<TUser>(s => ((IWechatOpenUser)s).WechatUnionId.Equals(unionId)).FirstOrDefaultAsync();
        }
        /// <summary>
        /// Get infants base on user,including default one.
        /// </summary>
        public async Task<IList<TInfant>> GetInfantsByUser(TKey userId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // There is no IsDefault filter, so the default infant is included; AsNoTracking
            // returns detached objects, so changing them writes nothing until they are passed to
            // EditInfant or attached again. An unknown user gives an empty list.
            return await Context.Set<TInfant>().AsQueryable().Where<TInfant>(s => s.UserId.Equals(userId)).AsNoTracking().ToListAsync();
        }
        /// <summary>
        /// Get infant base on infantId,including default one.
        /// </summary>
        public async Task<TInfant> GetInfant(TInfantKey infantId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Not filtered by user, so any existing infant id resolves; an unknown id gives null.
            return await Context.Set<TInfant>().AsQueryable()
                .AsNoTracking()
                .Where<TInfant>(s => s.Id.Equals(infantId))
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Return the default infant for specific user.
        /// <para>The default infant is which marked IsDefault==true.</para>
        /// </summary>
        public async Task<TInfant> GetDefaultInfantByUser(TKey userId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

           // If more than one infant of the user has IsDefault set, any one of them may come back;
           // none gives null.
           return await Context.Set<TInfant>().AsQueryable()
                .Where<TInfant>(s => s.UserId.Equals(userId) && s.IsDefault == true)
                .AsNoTracking()
                .FirstOrDefaultAsync();
        }

        public async Task<bool> IsPhoneNumberConfirmedByUser(TKey userId)
        {
            // True only when the user exists, has a non-empty phone number and has the confirmed
            // flag set; an unknown user gives false.
            return await Context.Set<TUser>()
                .AnyAsync(s => s.Id.Equals(userId) && !string.IsNullOrEmpty(s.PhoneNumber) && s.PhoneNumberConfirmed == true);
        }

        /// <summary>
        /// Build-in transaction,Add a infant then change default infant.
        /// </summary>
        public async Task<TInfantKey> AddInfant(TInfant infant,CancellationToken cancellationToken=default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The transaction makes the insert and the default switch commit or roll back
            // together, even though SaveChanges runs twice inside it.
            using (var tran =Context.Database.BeginTransaction())
            {
                try
                {
                    Infants.Add(infant);
                    // Saved first, so the handler below finds the new infant and its key.
                    await Context.SaveChangesAsync();
                    _logger.LogDebug($"ADD_INFANT>CHANGE_DEFAULT_INFANT→infantId:{infant.Id}|userId:{infant.UserId}");
                    // Clears the user's current default and marks the new infant default, so every
                    // infant added here becomes the default.
                    await _changeDefaultInfantHandler(infant.Id, infant.UserId);

                    await Context.SaveChangesAsync();

                    tran.Commit();

                    return infant.Id;
                }
                catch (Exception ex)
                {
                    // Failures are logged and rolled back but not rethrown; the caller gets
                    // default(TInfantKey) instead, for example 0 for an int key.
                    _logger.LogError(ex.ToString());
                    tran.Rollback();
                }
                return default(TInfantKey);
            }
        }

        public async Task<int> EditInfant(TInfant infant, CancellationToken cancellationToken = default,params string[] updatedProperties)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // Because updatedProperties is params, a call that names no properties passes an empty
            // array, not null; null must be passed explicitly to mark the whole entity through
            // Update.
            if (updatedProperties == null)
            {
                Infants.Update(infant);
            }
            else
            {
                // Only the named properties are flagged as modified, so SaveChanges writes just
                // those columns; with an empty array nothing is flagged.
                var entity= Context.Entry<TInfant>(infant);
                foreach(var updatedProperty in updatedProperties)
                {
                    entity.Property(updatedProperty).IsModified = true;
                }                
            }
            // Returns the number of entries SaveChanges wrote.
            return await Context.SaveChangesAsync(cancellationToken);
        }

        public async Task ChangeDefaultInfant(TInfantKey infantId,TKey userId ,CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            using (var tran = Context.Database.BeginTransaction())
            {
                try
                {
                    // The handler only stages changes; the save and commit below persist them, and
                    // any failure is logged, rolled back and thrown again to the caller.
                    await _changeDefaultInfantHandler(infantId, userId);    
                    await Context.SaveChangesAsync();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    _logger.LogError("error occured.\n "+ex.ToString());
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Finds the user's current default and the requested infant, clears the first and sets the
        /// second, without saving. For example, if infant 5 is default and 7 is requested, 5 gets
        /// IsDefault false and 7 gets true; if 5 is requested, both queries return the same tracked
        /// instance, so it is set false then true and stays default.
        /// </summary>
        private async Task<TInfant> _changeDefaultInfantHandler(TInfantKey infantId, TKey userId)
        {
            TInfant setDefaultInfant = await Context.Set<TInfant>().AsQueryable()
                .Where<TInfant>(s => s.IsDefault==true && s.UserId.Equals(userId)).FirstOrDefaultAsync();

            TInfant preDefaultInfant = await Context.Set<TInfant>().AsQueryable()
    .Where<TInfant>(s => s.Id.Equals(infantId) && s.UserId.Equals(userId)).FirstOrDefaultAsync();

            // The requested infant must exist, belong to userId and have a non-default key;
            // otherwise the exception below makes the calling transaction roll back.
            if (preDefaultInfant != null && !preDefaultInfant.Id.Equals(default(TInfantKey)))
            {
                if (setDefaultInfant != null)
                {
                    if (!setDefaultInfant.Id.Equals(default(TInfantKey)))
                    {
                        // The old default is cleared before the new one is set, which keeps a
                        // single default when there was at most one before.
                        setDefaultInfant.IsDefault = false;
                        Infants.Update(setDefaultInfant);
                    }
                }

                preDefaultInfant.IsDefault = true;
                Infants.Update(preDefaultInfant);
            }
            else
            {
                throw new ArgumentNullException("[CHANGE DEFAULT INFANT]infant to set not exist.");
            }
            return preDefaultInfant;
        }

        /// <summary>
        /// Adds the given <paramref name="login"/> to the specified <paramref name="user"/>.
        /// </summary>
        /// <param name="user">The user to add the login to.</param>
        /// <param name="login">The login to add to the user.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The <see cref="Task"/> that represents the asynchronous operation.</returns>
        /// <remarks>
        /// Will not persist to db,just add it to UserLogins.
        /// </remarks>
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


            // The login is only added to the change tracker and is written by a later SaveChanges
            // on this Context; the returned task is already complete.
            UserLogins.Add(login);

            return Task.FromResult<bool>(false);
        }

        public async Task<IList<TUserLogin>> GetAppLoginAsync(TUser user, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            var userId = user.Id;
            // Untracked list of every login row of the user across all providers; a user with no
            // logins gives an empty list.
            return await this.UserLogins.Where(l => l.UserId.Equals(userId)).AsNoTracking().ToListAsync(cancellationToken);
        }


        public async Task<int> GetAffCountByUser(TKey userId, Func<TKey, string> affCalucator, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // The match succeeds when TUser implements IAffUser<TKey>, since IQueryable is
            // covariant for reference types; otherwise the count is 0.
            if (Users is IQueryable<IAffUser<TKey>> users)
            {
                // affCalucator turns the user id into the string stored in other users' Affman
                // column, and the result counts the users whose Affman equals it.
                string affString = affCalucator(userId);
                _logger.LogInformation(affString.ToString());
                return await users.CountAsync(u => u.Affman.Equals(affString), cancellationToken);
            }
            return 0;
        }

        public async Task<Dictionary<TKey,int>> GetAffCount(Func<string, TKey> affDecryptor, int top = 10, CancellationToken cancellationToken = default)
        {

            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            if (Users is IQueryable<IAffUser<TKey>> users)
            {
                // Groups users by Affman, counts each group and keeps the top largest groups;
                // affDecryptor then maps each Affman string back to a TKey for the dictionary key,
                // and if two kept groups map to the same key, building the dictionary throws.
                var list = users.GroupBy(u => u.Affman)
                  .Select(g => new { GroupId = g.Key, Count = g.Count() })
                  .OrderByDescending(s => s.Count).Take(top)
                  .ToDictionaryAsync(g => affDecryptor(g.GroupId), g => g.Count);

                return await list;
            }
            // A user type without IAffUser gives an empty dictionary.
            return new Dictionary<TKey, int>();
        }

        public async Task UpdateProviderAlterKeyByUser(TKey userId, string provider, string alterKey, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // Runs only when AppIdentityUser can be assigned to TUser, that is when TUser is
            // AppIdentityUser or one of its base types or interfaces; otherwise nothing happens.
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {
                TUser user = await Users.FirstOrDefaultAsync(u => u.Id.Equals(userId));

                // A missing user is passed on as null, and the helper then has nothing to write.
                await _updateProviderAlterKeyByUser(user, provider, alterKey, cancellationToken);
            }
        }

        public async Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {
                // Looks the user up by the login's provider key, then writes alterKey to that
                // user's union id and to all its logins for the same provider.
                TUser user = await GetUserByUserLogin(providerKey, provider, cancellationToken);

                await _updateProviderAlterKeyByUser(user, provider,alterKey, cancellationToken);
            }
        }

        private async Task _updateProviderAlterKeyByUser(TUser user, string provider,string alterKey,CancellationToken cancellationToken=default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
             // Union id and login alternate keys are written in one transaction; failures are
             // logged and rolled back but not rethrown.
             using (var tran = Context.Database.BeginTransaction())
            {
                try
                {
                    if (user != null)
                    {
                        if (user is AppIdentityUser entity)
                        {
                            entity.WechatUnionId = alterKey;
                            // Flags the union id property as modified so the save below writes it.
                            Context.Entry<TUser>(entity as TUser).Property(p => (p as IWechatOpenUser).WechatUnionId).IsModified = true;
                        }
                        if (typeof(TUserLogin).IsAssignableFrom(typeof(AppUserLogin)))
                        {
                            // Every login of the user for this provider gets the same alterKey;
                            // logins that are not AppUserLogin are skipped.
                            var userlogin = UserLogins.Where(s => s.UserId.Equals(user.Id) && s.LoginProvider == provider);
                            foreach (var login in userlogin)
                            {
                                var item = login as AppUserLogin;
                                if (item != null)
                                {
                                    item.ProviderAlterKey = alterKey;

                                    Context.Entry<TUserLogin>(item as TUserLogin).Property(p => (p as IWechatOpenUserLogin).ProviderAlterKey).IsModified = true;
                                }
                            }
                        }
                    }

                    // Runs even when user is null, in which case nothing is written.
                    await Context.SaveChangesAsync();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    _logger.LogError("error occured.\n " + ex.ToString());
                    tran.Rollback();
                }
            }
        }

        /// <summary>
        /// RegisterChannel is a '|'-joined list of app ids. Starting from null, adding "a1" gives
        /// "|a1", and then adding "b2" gives "|a1|b2". An appId that is already an entry is not
        /// added again. Changes are saved immediately. An unknown user gives null.
        /// </summary>
        private async Task<string> _addOrUpdateOwnedApp(AppIdentityUser user,string appId)
        {
            if (user == null)
            {
                return null;
            }
            // A null RegisterChannel is treated as empty before splitting.
            string channel = user.RegisterChannel != null ? user.RegisterChannel : "";
            // The check compares whole entries, so "a1" is not found inside "|a12" and is added as
            // a separate entry.
            if (!channel.Split('|').Contains(appId))
            {
                channel = channel + "|" + appId;
                user.RegisterChannel = channel;
                Context.Entry<AppIdentityUser>(user).Property<string>(p => p.RegisterChannel).IsModified = true;
                await Context.SaveChangesAsync();
            }

            return channel;
        }
        /// <returns>Return recent RegisterChannel</returns>
        public async Task<string> AddOrUpdateOwnedAppToUser(TKey userId, string appId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // Returns the empty string when the type check fails, and null from the helper when
            // the user is not found.
            string result = "";
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {
                // FindAsync looks in the change tracker before querying the database.
                TUser user = await UsersSet.FindAsync(userId);

                result= await _addOrUpdateOwnedApp(user as AppIdentityUser, appId);             
            }
            return result;
        }

        /// <returns>Return recent RegisterChannel</returns>
        public async Task<string> AddOrUpdateOwnedAppToUserByExternalLogin(string providerkey, string provider,string appId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            string result = "";
            if (typeof(TUser).IsAssignableFrom(typeof(AppIdentityUser)))
            {
                // Same as AddOrUpdateOwnedAppToUser, but the user is found through the external
                // login instead of by id.
                TUser user = await GetUserByUserLogin(providerkey, provider);

                result = await _addOrUpdateOwnedApp(user as AppIdentityUser, appId);
            }
            return result;
        }
    }
}
