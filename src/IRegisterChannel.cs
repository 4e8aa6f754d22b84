/*
 * Exposes a settable registration channel string on an implementing type.
 */
namespace DRALAVAN.Lib.Identity.Family
{
    public interface IRegisterChannel
    {
        string RegisterChannel { get; set; }
    }
}
