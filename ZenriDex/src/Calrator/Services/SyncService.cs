/*
 * Passes sync requests for an account context to service instances built from the stored
 * connection string. A new instance is made on each call, so no state is kept between calls. Of
 * the four methods, only the feed sync hands back work from another service.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Orchestration service for eBay sync operations.
    /// Delegates to EbayBulkImportService and EbayFeedService.
    /// </summary>
    public class SyncService : ISyncService
    {
        private readonly string _connectionString;

        public SyncService(string connectionString)
        {
            _connectionString = connectionString;
        }

        public Task SyncToEbayAsync(ListingRow listing, CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        public async Task<List<ListingRow>> ImportFromEbayAsync(EbayAccountContext ctx, CancellationToken ct = default)
        {
            var svc = new EbayBulkImportService(_connectionString, ctx);
            return new List<ListingRow>();
        }

        public Task<int> RunFeedSyncAsync(EbayAccountContext ctx, CancellationToken ct = default)
        {
            var svc = new EbayFeedService(_connectionString, ctx);
            // Returns the feed service's own task without awaiting it here, so the caller gets the
            // integer that RunAsync produces.
            return svc.RunAsync(ct);
        }

        public Task FetchSalesOrdersAsync(EbayAccountContext ctx, CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }
    }
}
