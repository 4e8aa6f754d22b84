/*
 * Defines a child record owned by one user through UserId, with a name, gender, birth date, a
 * default flag and a status that starts as Open.
 */
using System;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;
using Gender = DRALAVAN.Lib.Data.Consts.Gender;
using DRALAVAN.Lib.Core;
using System.ComponentModel.DataAnnotations.Schema;


namespace DRALAVAN.Lib.Identity.Family
{
    /// <summary>
    /// 儿童
    /// </summary>

    public class Infant : BaseEntity<Guid> , ICreatedUTCTime, IStatusfulEntity<UserStatus>, IInfant<Guid, Guid>,IAggregateRoot
    {

        public Guid UserId { get; set; }

        /// <summary>
        /// 儿童姓名
        /// </summary>
        public string NickName { get; set; }

        /// <summary>
        /// 儿童性别
        /// </summary>
        public Gender Gender { get; set; }


        /// <summary>
        /// 儿童出生日期
        /// </summary>
        public DateTime BirthDate { get; set; }

        /// <summary>
        /// Recomputed on every read from local DateTime.Now and BirthDate, taking the first element
        /// of the helper's result. Having no setter, it is not a mapped column.
        /// </summary>
        public int AgeInMonth =>
            GlobalHelper.DateTimeDiff.toResult(DateTime.Now, BirthDate, GlobalHelper.diffResultFormat.Format4)[0];


        /// <summary>
        /// Together with AppIdentityUser.Children, this attribute defines the one-to-many link on
        /// UserId.
        /// </summary>
        [ForeignKey("UserId")]
        public virtual AppIdentityUser User { get; set; }

        /// <summary>
        /// 创建用户的时间
        /// </summary>
        public DateTime CreatedUTCTime { get; set; }

        public bool IsDefault {set;get;}


        //为了 API扩展 增加 Avatar
        public string? Avatar { get; set; }

        /// <summary>
        /// 未来拓展：设置成家庭
        /// </summary>
        public string Name { set; get; }
        public UserStatus Status { get; set; }=UserStatus.Open;
    }
}
