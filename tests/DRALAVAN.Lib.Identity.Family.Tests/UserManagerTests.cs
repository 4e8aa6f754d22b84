/*
 * Integration tests of the user manager's extra operations, each on a fresh TestApp with its own
 * in-memory store. The cases are lookups by union id, external login and alternate key; adding
 * external logins; extend-info rows and their merge rules; children and the default child;
 * referral counts; alternate-key updates; owned apps; paging; and phone confirmation. Each manager
 * call runs in its own scope. So what one call writes is read back by a later call from the store,
 * not from a shared context.
 */
using Microsoft.AspNetCore.Identity;

namespace DRALAVAN.Lib.Identity.Family.Tests
{
    public class UserManagerTests
    {
        /// <summary>
        /// Builds a WeChat login row for the user; the alternate key is null unless one is given.
        /// </summary>
        private static AppUserLogin WeChatLogin(AppIdentityUser user, string openId, string alterKey = null) =>
            new AppUserLogin { UserId = user.Id, LoginProvider = "WeChat", ProviderKey = openId, ProviderDisplayName = "WeChat", ProviderAlterKey = alterKey };

        /// <summary>
        /// The user is reloaded in the scope that adds the login, instead of passing the object
        /// from CreateUserAsync, which came from an earlier, finished scope.
        /// </summary>
        private static Task<IdentityResult> AddLogin(TestApp app, AppIdentityUser user, AppUserLogin login) =>
            app.Users(async m => await m.AddAppUserLoginAsync(await m.FindByIdAsync(user.Id.ToString()), login));

        [Fact]
        public async Task Lookups_FindTheUserByUnionIdExternalLoginAndAlternateKey()
        {
            await using var app = await TestApp.StartAsync();
            // Bob is stored first with his own keys, so each lookup must pick alice by key and not
            // take the first row.
            var bob = await app.CreateUserAsync("bob", u => u.WechatUnionId = "union-2");
            await AddLogin(app, bob, WeChatLogin(bob, "open-2", "alter-2"));
            var user = await app.CreateUserAsync("alice", u => u.WechatUnionId = "union-1");
            await AddLogin(app, user, WeChatLogin(user, "open-1", "alter-1"));

            Assert.Equal(user.Id, (await app.Users(m => m.GetUserByWechatUnionId("union-1"))).Id);
            Assert.Equal(user.Id, (await app.Users(m => m.GetUserByUserLogin("open-1", "WeChat"))).Id);
            Assert.Equal(user.Id, (await app.Users(m => m.GetUserByProviderAlterKey("alter-1", "WeChat"))).Id);
            // The right key under another provider finds no one.
            Assert.Null(await app.Users(m => m.GetUserByUserLogin("open-1", "QQ")));
        }

        [Fact]
        public async Task ExternalLogins_AreAddedAndRead_AndAKeyOfAnotherUserIsRefused()
        {
            await using var app = await TestApp.StartAsync();
            var alice = await app.CreateUserAsync("alice");
            var bob = await app.CreateUserAsync("bob");

            Assert.True((await AddLogin(app, alice, WeChatLogin(alice, "open-1", "alter-1"))).Succeeded);
            // Bob tries the same WeChat key that alice already holds.
            var taken = await AddLogin(app, bob, WeChatLogin(bob, "open-1"));

            var login = Assert.Single(await app.Users(m => m.GetAppLoginsAsync(alice)));
            Assert.Equal(("open-1", "alter-1"), (login.ProviderKey, login.ProviderAlterKey));
            // The refusal carries exactly one error, LoginAlreadyAssociated.
            Assert.Equal(nameof(IdentityErrorDescriber.LoginAlreadyAssociated), Assert.Single(taken.Errors).Code);
            // The refused login leaves bob with no login rows.
            Assert.Empty(await app.Users(m => m.GetAppLoginsAsync(bob)));
        }

        [Fact]
        public async Task ExtendInfo_SplitsValueAndAppend_AndReadsBack()
        {
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");

            // With the default separator, "Alice Liu|formal" splits into ExtValue "Alice Liu" and
            // ExtValueAppend "formal". "BA" has no bar, so its append is empty, and it reads back
            // as "BA|".
            await app.Users(m => m.AddOrUpdateExtendInfo(user.Id, new Dictionary<string, string>
            {
                [UserInfoExtendConsts.EXT_USER_TRUENAME] = "Alice Liu|formal",
                [UserInfoExtendConsts.EXT_USER_EDUCATION] = "BA",
            }));

            var rows = await app.Users(m => m.GetExtendInfo(user.Id));
            Assert.Equal(
                new[] { $"{UserInfoExtendConsts.EXT_USER_EDUCATION}=BA|", $"{UserInfoExtendConsts.EXT_USER_TRUENAME}=Alice Liu|formal" },
                rows.Select(r => $"{r.ExtType}={r.ExtValue}|{r.ExtValueAppend}").OrderBy(r => r));
            var withInfo = await app.Users(m => m.GetUserWithExtendInfo(user.Id));
            // FirstExtValueOrDefault gives the ExtValue alone, without the appended part.
            Assert.Equal("Alice Liu", withInfo.FirstExtValueOrDefault(UserInfoExtendConsts.EXT_USER_TRUENAME));
        }

        [Fact]
        public async Task ExtendInfo_MergeRules()
        {
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");
            const string type = UserInfoExtendConsts.EXT_USER_POSITION;
            // Every value is split at "|". By default a row matches on type only and nothing is
            // forced in.
            Task Add(string value, bool matchTypeOnly = true, bool forceInsert = false) =>
                app.Users(m => m.AddOrUpdateExtendInfo(user.Id, new Dictionary<string, string> { [type] = value }, "|", matchTypeOnly, forceInsert));
            async Task<string[]> Rows() =>
                (await app.Users(m => m.GetExtendInfo(user.Id))).Select(r => $"{r.ExtValue}|{r.ExtValueAppend}").OrderBy(r => r).ToArray();

            // Matching on type only, the second value replaces the first: "teacher|school", then
            // "head|office", leaves one row.
            await Add("teacher|school");
            await Add("head|office");
            Assert.Equal(new[] { "head|office" }, await Rows());

            // Without type-only matching, "dean|campus" has a new append, so it is added.
            // "chief|office" shares type and append "office" with "head|office", so it replaces
            // that row.
            await Add("dean|campus", matchTypeOnly: false);
            await Add("chief|office", matchTypeOnly: false);
            Assert.Equal(new[] { "chief|office", "dean|campus" }, await Rows());

            // forceInsert adds a row even though "office" already matches one.
            await Add("clerk|office", forceInsert: true);
            Assert.Equal(new[] { "chief|office", "clerk|office", "dean|campus" }, await Rows());
        }

        [Fact]
        public async Task Children_AreAddedReadSwitchedAndEdited()
        {
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");
            var tom = await app.Users(m => m.AddInfant(new Infant { UserId = user.Id, NickName = "Tom", IsDefault = true }));
            // Both children are added as default, and the later one, Amy, ends up the user's
            // default.
            var amy = await app.Users(m => m.AddInfant(new Infant { UserId = user.Id, NickName = "Amy", IsDefault = true }));

            Assert.Equal(new[] { "Amy", "Tom" }, (await app.Users(m => m.GetInfantsByUser(user.Id))).Select(i => i.NickName).OrderBy(n => n));
            Assert.Equal("Tom", (await app.Users(m => m.GetInfant(tom))).NickName);
            Assert.Equal(amy, (await app.Users(m => m.GetDefaultInfantByUser(user.Id))).Id);

            await app.Users(m => m.ChangeDefaultInfant(tom, user.Id));
            Assert.Equal(tom, (await app.Users(m => m.GetDefaultInfantByUser(user.Id))).Id);
            // After the switch exactly one child is default.
            Assert.Single(await app.Users(m => m.GetInfantsByUser(user.Id)), i => i.IsDefault);

            // Only NickName is named in the edit, so the edit changes the name and Amy stays
            // non-default.
            await app.Users(m => m.EditInfant(new Infant { Id = amy, UserId = user.Id, NickName = "Amelia" }, nameof(Infant.NickName)));
            var edited = await app.Users(m => m.GetInfant(amy));
            Assert.Equal(("Amelia", false), (edited.NickName, edited.IsDefault));
        }

        [Fact]
        public async Task Children_Rules()
        {
            await using var app = await TestApp.StartAsync();
            var alice = await app.CreateUserAsync("alice");
            var bob = await app.CreateUserAsync("bob");
            var tom = await app.Users(m => m.AddInfant(new Infant { UserId = alice.Id, NickName = "Tom", IsDefault = true }));
            var bens = await app.Users(m => m.AddInfant(new Infant { UserId = bob.Id, NickName = "Ben", IsDefault = true }));

            // A child whose user id matches no user is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => app.Users(m => m.AddInfant(new Infant { UserId = Guid.NewGuid(), NickName = "Nobody" })));

            // Bob's child cannot be made alice's default, so neither user's default changes.
            await app.Users(m => m.ChangeDefaultInfant(bens, alice.Id));
            Assert.Equal(tom, (await app.Users(m => m.GetDefaultInfantByUser(alice.Id))).Id);
            Assert.Equal(bens, (await app.Users(m => m.GetDefaultInfantByUser(bob.Id))).Id);
        }

        [Fact]
        public async Task Referrals_AreCountedByUserAndRanked()
        {
            await using var app = await TestApp.StartAsync();
            var alice = await app.CreateUserAsync("alice");
            var bob = await app.CreateUserAsync("bob");
            // u1 to u3 are referred by alice and u4 by bob, each through an Affman code of "aff-"
            // plus the referrer's id.
            foreach (var (name, referrer) in new[] { ("u1", alice), ("u2", alice), ("u3", alice), ("u4", bob) })
            {
                await app.CreateUserAsync(name, u => u.Affman = "aff-" + referrer.Id);
            }

            // The id is turned into its code, and the three users holding alice's code are
            // counted.
            Assert.Equal(3, await app.Users(m => m.GetAffUserCount(alice.Id, id => "aff-" + id)));
            // Substring(4) strips "aff-". Alice and bob have no code, so they map to Guid.Empty.
            // Top 2 gives alice 3 and Guid.Empty 2, and bob's 1 is dropped.
            var top = await app.Users(m => m.GetAffCountTop(code => code == null ? Guid.Empty : Guid.Parse(code.Substring(4)), 2));
            Assert.Equal(new Dictionary<Guid, int> { [alice.Id] = 3, [Guid.Empty] = 2 }, top);
        }

        [Fact]
        public async Task AlternateKeys_AreWrittenToTheUserAndItsProviderLogins()
        {
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");
            await AddLogin(app, user, WeChatLogin(user, "open-1"));
            async Task<(string, string)> Keys() => (
                (await app.Users(m => m.FindByIdAsync(user.Id.ToString()))).WechatUnionId,
                (await app.Users(m => m.GetAppLoginsAsync(user))).Single().ProviderAlterKey);

            // One call writes the key to the user's WechatUnionId and to the alternate key of the
            // user's WeChat login.
            await app.Users(m => m.UpdateProviderAlterKeyByUser(user.Id, "WeChat", "alter-1"));
            Assert.Equal(("alter-1", "alter-1"), await Keys());

            // The same two fields are updated when the user is found through the WeChat login's
            // provider key.
            await app.Users(m => m.UpdateProviderAlterKeyByExternalLogin("open-1", "WeChat", "alter-2"));
            Assert.Equal(("alter-2", "alter-2"), await Keys());
        }

        [Fact]
        public async Task OwnedApps_AreAddedOnce_ByUserAndByExternalLogin()
        {
            await using var app = await TestApp.StartAsync();
            var user = await app.CreateUserAsync("alice");
            await AddLogin(app, user, WeChatLogin(user, "open-1"));

            // The list starts with an empty entry, and adding app1 twice leaves a single app1.
            Assert.Equal(new[] { "", "app1" }, await app.Users(m => m.AddOrUpdateOwnedApp(user.Id, "app1")));
            Assert.Equal(new[] { "", "app1" }, await app.Users(m => m.AddOrUpdateOwnedApp(user.Id, "app1")));
            // The user is reached through the WeChat login, and app2 is appended to the same list.
            Assert.Equal(new[] { "", "app1", "app2" }, await app.Users(m => m.AddOrUpdateOwnedAppFromExternalLogin("open-1", "WeChat", "app2")));
            Assert.Equal(new[] { "", "app1", "app2" }, (await app.Users(m => m.FindByIdAsync(user.Id.ToString()))).OwnedApp);
            // An unknown user id or an unknown login gives null.
            Assert.Null(await app.Users(m => m.AddOrUpdateOwnedApp(Guid.NewGuid(), "app1")));
            Assert.Null(await app.Users(m => m.AddOrUpdateOwnedAppFromExternalLogin("open-9", "WeChat", "app1")));
        }

        [Fact]
        public async Task PagedUsers_GiveThePageAndTheTotal()
        {
            await using var app = await TestApp.StartAsync();
            foreach (var name in new[] { "u1", "u2", "u3" })
            {
                await app.CreateUserAsync(name);
            }

            // With pages counted from 1, page 2 of size 2 skips two users and holds only the
            // third, while TotalCount still counts all three.
            var page = await app.Users(m => m.GetPagedUsers(pageIndex: 2, pageSize: 2));

            Assert.Equal(3, page.TotalCount);
            Assert.Single(page.Items);
        }

        [Fact]
        public async Task PhoneNumber_IsConfirmedOnlyWhenSetAndConfirmed()
        {
            await using var app = await TestApp.StartAsync();
            // Alice has a phone number that is also confirmed, while bob has only a number.
            var confirmed = await app.CreateUserAsync("alice", u => (u.PhoneNumber, u.PhoneNumberConfirmed) = ("13800000000", true));
            var unconfirmed = await app.CreateUserAsync("bob", u => u.PhoneNumber = "13900000000");

            Assert.True(await app.Users(m => m.IsPhoneNumberConfirmedAsync(confirmed.Id)));
            // A number that is set but not confirmed reports false.
            Assert.False(await app.Users(m => m.IsPhoneNumberConfirmedAsync(unconfirmed.Id)));
        }
    }
}
