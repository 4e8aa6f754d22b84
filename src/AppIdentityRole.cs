/*
 * Defines a Guid-keyed Identity role that also records its creation time in UTC.
 */
using Microsoft.AspNetCore.Identity;
using System;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Family
{
    public class AppIdentityRole : IdentityRole<Guid>,ICreatedUTCTime, IAggregateRoot
    {
     

        public DateTime CreatedUTCTime { get; set; }

     

    }
}
