/*
 * Registers whatever roles roleList holds as EF Core HasData seed rows for AppIdentityRole, to be
 * applied through migrations.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DRALAVAN.Lib.Identity.Family
{
    public static class InitDataSeed
    {
        public static void Seed(ModelBuilder builder)
        {
           var roleList = new List<AppIdentityRole>() { 
              
            };
            builder.Entity<AppIdentityRole>().HasData(roleList);
        }
    }
}
