/*
 * Describes an infant record keyed by TInfantKey and linked to its user's TKey, with a default
 * flag.
 */
using System;

namespace DRALAVAN.Lib.Identity.Family
{
    public interface IInfant<TKey, TInfantKey> where TKey : IEquatable<TKey>
        where TInfantKey:IEquatable<TInfantKey>
    {
        TInfantKey Id { get; set; }

        TKey UserId { get; set; }

        bool IsDefault { get; set; }
    }
}
