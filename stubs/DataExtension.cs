// Stand-in for DRALAVAN.Lib.Data.Extension, the maker's model-building conventions, which cannot
// be had here: each call adds nothing to the model and hands the builder back for chaining.
using Microsoft.EntityFrameworkCore;

namespace DRALAVAN.Lib.Data.Extension
{
    public static class ModelBuilderExtension
    {
        public static ModelBuilder ConfigUniqueKey(this ModelBuilder builder) => builder;

        public static ModelBuilder ConfigDatabaseDescription(this ModelBuilder builder) => builder;

        public static ModelBuilder ConfigEntitiesThatImplementedFromIDomainEntity(this ModelBuilder builder, DbContext context) => builder;
    }
}
