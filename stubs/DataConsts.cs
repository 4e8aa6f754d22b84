// Stand-in for DRALAVAN.Lib.Data.Consts, the maker's shared enums, which cannot be had here:
// only the members this library uses.
namespace DRALAVAN.Lib.Data.Consts
{
    public enum Gender
    {
        Unknown,
        Male,
        Female,
    }

    public enum UserStatus
    {
        Open,
    }
}
