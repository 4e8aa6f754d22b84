// Stand-in for DRALAVAN.Lib.Data.PagedList and the paging extension of DRALAVAN.Lib.Core.Extensions,
// which cannot be had here: one page of a query and the query's total count.
using Microsoft.EntityFrameworkCore;

namespace DRALAVAN.Lib.Data.PagedList
{
    public interface IPagedList<T>
    {
        int TotalCount { get; }

        IList<T> Items { get; }
    }

    public class PagedList<T> : IPagedList<T>
    {
        public int TotalCount { get; init; }

        public IList<T> Items { get; init; }
    }
}

namespace DRALAVAN.Lib.Core.Extensions
{
    using DRALAVAN.Lib.Data.PagedList;

    public static class QueryablePagedListExtensions
    {
        /// <summary>
        /// Page number indexFrom is the first page.
        /// </summary>
        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, int indexFrom, CancellationToken cancellationToken = default)
        {
            var count = await source.CountAsync(cancellationToken);
            var items = await source.Skip((pageIndex - indexFrom) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return new PagedList<T> { TotalCount = count, Items = items };
        }
    }
}
