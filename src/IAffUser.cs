/*
 * Ties a user key of type TKey to an affiliate string named Affman.
 */
using System;

namespace DRALAVAN.Lib.Identity.Family
{
    public interface IAffUser<TKey> where TKey : IEquatable<TKey>
    {
        TKey Id { get; set; }

        string Affman { get; set; } 
    }
}
