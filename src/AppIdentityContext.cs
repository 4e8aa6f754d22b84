/*
 * Entity Framework Core context for the identity store, keyed by Guid and using AppUserLogin in
 * place of the stock login type. Besides the Identity sets, it exposes infants and per-user
 * extension rows. OnModelCreating lets the base Identity mapping run first. It then renames every
 * Identity table through AppIdentityConsts and configures the infant and extension entities.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using DRALAVAN.Lib.Data;
using DRALAVAN.Lib.Data.Extension;
using DRALAVAN.Lib.Identity.Family.Configuration;

namespace DRALAVAN.Lib.Identity.Family
{
    public class AppIdentityContext: IdentityDbContext<AppIdentityUser, AppIdentityRole, Guid, 
        IdentityUserClaim<Guid>, IdentityUserRole<Guid>, AppUserLogin,
        IdentityRoleClaim<Guid>, IdentityUserToken<Guid>>
    {
        public AppIdentityContext(DbContextOptions<AppIdentityContext> options) : base(options)
        {

        }

        public virtual DbSet<AppIdentityUser> AppIdentityUsers { get; set; }

        public virtual DbSet<AppIdentityRole> AppIdentityRoles { get; set; }

        public virtual DbSet<AppUserLogin> AppUserLogins { get; set; }

        public virtual DbSet<Infant> AppInfants { get; set; }

        public virtual DbSet<AppIdentityUserExtendInfo> AppIdentityUserExtends {  get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // This call must stay first: the base maps the Identity entities to its default table
            // names, and the ToTable calls below take effect only because they run after it.
            base.OnModelCreating(builder);
            builder.ConfigUniqueKey().ConfigDatabaseDescription().ConfigEntitiesThatImplementedFromIDomainEntity(this);

            #region AppIdentityUser Config

            // A length of 450 keeps WechatUnionId a bounded column instead of an unlimited text
            // column on SQL Server.
            builder.Entity<AppIdentityUser>().ToTable(AppIdentityConsts.IdentityUserTable).Property(s => s.WechatUnionId).HasMaxLength(450);


            builder.Entity<AppIdentityRole>().ToTable(AppIdentityConsts.IdentityRoleTable);
            builder.Entity<IdentityUserRole<Guid>>().ToTable(AppIdentityConsts.IdentityUserRoleTable);

            builder.Entity<IdentityUserClaim<Guid>>().ToTable(AppIdentityConsts.IdentityUserClaimTable);

            // ProviderAlterKey gets the same 450-character bound as WechatUnionId.
            builder.Entity<AppUserLogin>().ToTable(AppIdentityConsts.IdentityUserLoginTable).Property(s => s.ProviderAlterKey).HasMaxLength(450);


            builder.Entity<IdentityUserToken<Guid>>().ToTable(AppIdentityConsts.IdentityUserTokenTable);

            builder.Entity<IdentityRoleClaim<Guid>>().ToTable(AppIdentityConsts.IdentityRoleClaimTable);




            #endregion


            #region AppInfant Config

            // The Infant-to-user link is not configured here; it comes from the ForeignKey
            // attribute on Infant.User together with AppIdentityUser.Children.
            builder.Entity<Infant>().HasKey(e => e.Id);
            builder.Entity<Infant>().ToTable(AppIdentityConsts.IdentityUserInfantTable);

            builder.Entity<Infant>().Property(s => s.NickName).HasMaxLength(120);
            builder.Entity<Infant>().Property(s => s.UserId).IsRequired(true);

            #endregion


            #region AppIdentityUserExtends Config

            builder.Entity<AppIdentityUserExtendInfo>().HasComment("用户扩展信息表:用键值对扩展文本类描述信息");
            builder.Entity<AppIdentityUserExtendInfo>().HasKey(e => e.Id);
            // Because a database default is set, an Id left at Guid.Empty on insert is filled in
            // by SQL Server's NEWSEQUENTIALID().
            builder.Entity<AppIdentityUserExtendInfo>().Property(e => e.Id).HasDefaultValueSql("newsequentialid()");
            builder.Entity<AppIdentityUserExtendInfo>().ToTable(AppIdentityConsts.IdentityUserExtendInfoTable);                     
            builder.Entity<AppIdentityUserExtendInfo>().Property(e=>e.ExtType).IsRequired(true);

            // One user owns many extension rows through UserId. Since that Guid is non-nullable,
            // the relationship is required, and EF Core's default delete behavior for it cascades.
            builder.Entity<AppIdentityUserExtendInfo>().HasOne<AppIdentityUser>(p=>p.User)
                .WithMany(u => u.ExtendInformations)
                .HasForeignKey(p => p.UserId);

            builder.Entity<AppIdentityUserExtendInfo>().Property(e => e.ExtValue).IsRequired(true);
            #endregion


        }


    }
}
