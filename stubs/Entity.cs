// Stand-in for DRALAVAN.Lib.Entity, the maker's entity base library, which cannot be had here:
// only the members this library uses.
namespace DRALAVAN.Lib.Entity
{
    public abstract class BaseEntity<TKey>
    {
        public TKey Id { get; set; }
    }

    public interface IEntity
    {
    }

    public interface IAggregateRoot
    {
    }

    public interface ICreatedUTCTime
    {
        DateTime CreatedUTCTime { get; set; }
    }

    public interface IUpdatedUTCTime
    {
        DateTime UpdatedUTCTime { get; set; }
    }

    public interface IStatusfulEntity<TStatus>
    {
        TStatus Status { get; set; }
    }
}
