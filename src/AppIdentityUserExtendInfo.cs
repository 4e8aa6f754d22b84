/*
 * Stores one typed key/value text entry for a user. ExtType and ExtValue are required, and
 * CreatedUTCTime is set when the object is constructed.
 */
using System;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Family
{
    public class AppIdentityUserExtendInfo : BaseEntity<Guid>, IUserExtends<Guid>, ICreatedUTCTime, IEntity, IAggregateRoot
    {
        public Guid UserId { get; set; }
        public string ExtType { get; set; }
        public string ExtValue { get; set; }

        public string? ExtValueAppend { get; set; }

        public DateTime CreatedUTCTime { get; set; } = DateTime.UtcNow;
        public virtual AppIdentityUser User { get; set; }

    }
}
