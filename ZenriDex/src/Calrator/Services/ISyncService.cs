/*
 * Declares the sync operations between local listings and an eBay account, each taking an optional
 * cancellation token that defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calrator.Services
{
    public interface ISyncService
    {
        /// <summary>
        /// Pushes one listing; unlike the other operations, it takes no account context.
        /// </summary>
        Task SyncToEbayAsync(Calrator.Models.ListingRow listing, CancellationToken ct = default);
        Task<System.Collections.Generic.List<Calrator.Models.ListingRow>> ImportFromEbayAsync(ZenriDex.EbayAccountContext ctx, CancellationToken ct = default);
        Task<int> RunFeedSyncAsync(ZenriDex.EbayAccountContext ctx, CancellationToken ct = default);
        Task FetchSalesOrdersAsync(ZenriDex.EbayAccountContext ctx, CancellationToken ct = default);
    }
}
