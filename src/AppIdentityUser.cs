/*
 * Defines the application user stored by AppIdentityContext: the Guid-keyed Identity user extended
 * with profile, channel, tenant and location fields. It also has navigations to the user's infants
 * and to key/value extension rows. TenantId, NickName and RegisterChannel feed the claims added at
 * sign-in, and a new user starts with Status Open.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Family
{
    public class AppIdentityUser : IdentityUser<Guid>,IWechatOpenUser,ICreatedUTCTime,IEntity,IUpdatedUTCTime,IStatusfulEntity<UserStatus>,IAffUser<Guid>,IAggregateRoot
    {
        /// <summary>
        /// 用户昵称
        /// </summary>
        [StringLength(400)]
        public string NickName { get; set; }


        /// <summary>
        /// 用户性别枚举
        /// </summary>
        public Gender Gender { get; set; }


        /// <summary>
        /// 头像图片地址
        /// </summary>
        public string Avatar { get; set; }

        /// <summary>
        /// 用户创建时间
        /// </summary>
        public DateTime CreatedUTCTime { get; set; }

        public DateTime UpdatedUTCTime { get; set; }

        /// <summary>
        /// 注册渠道
        /// </summary>
        public string RegisterChannel { get; set; }



        /// <summary>
        /// This property is read-only with no setter, so EF Core does not map it. It splits
        /// RegisterChannel on "|": for example "a|b" gives ["a","b"], an empty string gives one
        /// empty element, and null gives null.
        /// </summary>
        public string[] OwnedApp { get { return RegisterChannel?.Split("|"); } }
        /// <summary>
        /// 业务关系中存在的主管关系：Affman
        /// 销售指标完成链接到这个Id，实例的Id
        /// 销售流程数据属性需体现这个Id
        /// </summary>
        public string Affman { get; set; }


        /// <summary>
        /// 用户直接关联微信Id，而不是openal，openall针对某个app，有可能是应用组,多个app
        /// 反之unionId 确信唯一，需要在第一次openall的时候登记,需要存储在identityUser表中，根据oppenall的类型做
        /// 区分
        /// </summary>                  
        public string? WechatUnionId { get; set; }


        /// <summary>
        /// 标识最近一次获取的小孩LastChildId
        /// </summary>
          public Guid? LastChildId { get; set; }
         ///<summary> 用户唯一Token </summary>
         public string UserToken { get; set; }

        /// <summary>
        /// 地区号
        /// </summary>
        [StringLength(5)]
        public string  RegionCode { get; set; }

        /// <summary>
        /// Defaults to empty so a new user has a non-null value for the tenant claim, which passes
        /// TenantId without coalescing.
        /// </summary>
        [StringLength(256)]
        public string TenantId { get; set; } = "";


        [StringLength(50)]
        public string DistrictCode { get; set; } = "";

        [StringLength(512)]
        public string ChannelCode { get; set; } = "";

        [StringLength(128)]
        public string Country { get; set; } = "";

        [StringLength(128)]
        public string Province { get; set; } = "";

        [StringLength(128)]
        public string City { get; set; } = "";

        [StringLength(128)]
        public string District { get; set; } = "";

        [StringLength(255)]
        public string Address { get; set; } = "";



        /// <summary>
        /// 用户所属小孩Ids
        /// </summary>
        public virtual IList<Infant> Children { get; set; }

        public virtual IList<AppIdentityUserExtendInfo> ExtendInformations { get; set; }

        /// <summary>
        /// Returns the ExtValue of the first extension row whose ExtType matches exactly and
        /// case-sensitively. It returns null when ExtendInformations is not loaded or nothing
        /// matches; with duplicate types, only the first in list order counts.
        /// </summary>
        public string FirstExtValueOrDefault(string extType)
        {
          return  this.ExtendInformations?.FirstOrDefault(s => s.ExtType == extType)?.ExtValue;
        }

        /// <summary>
        ///  用户的状态，主要用于登陆系统
        /// </summary>
        public UserStatus Status { get; set; }=UserStatus.Open;
    }
}
