/*
 * Checks the static RateLimitManager, which keys cooldowns by account key and call name, together
 * with EbaySyncService's usage-limit test and the sums on SalesOrder. The manager's state lives
 * for the whole test run, so each test makes a fresh account key to avoid seeing marks left by
 * others.
 */
using System;
using System.Threading.Tasks;
using Calrator.Models;
using Calrator.Services;
using Xunit;

namespace ZenriDex.Tests
{
    /// <summary>
    /// Rules under the background sync (EbaySyncService's call cooldowns and usage-limit backoff)
    /// and the sales review (order fees and net profit).
    /// </summary>
    public class SyncAndSalesTests
    {
        // Nothing listens on port 1 of this machine.
        private const string UnreachableDatabase =
            "Server=127.0.0.1,1;Database=Calrator;Trusted_Connection=True;TrustServerCertificate=True;Connect Timeout=2;";

        /// <summary>
        /// The key has the form "userId:1"; a random user id keeps each test's marks apart.
        /// </summary>
        private static string NewAccountKey() => $"{Random.Shared.Next(100000, int.MaxValue)}:1";

        [Fact]
        public void Cooldown_blocks_only_that_account_and_call_until_it_runs_out()
        {
            var account = NewAccountKey();
            var tenMinutes = TimeSpan.FromMinutes(10);
            // An account that has never been marked can call, with zero time left.
            Assert.True(RateLimitManager.CanCall(account, "GetOrders", tenMinutes));
            Assert.Equal(TimeSpan.Zero, RateLimitManager.CooldownRemaining(account, "GetOrders", tenMinutes));

            RateLimitManager.MarkCalled(account, "GetOrders", tenMinutes);

            Assert.False(RateLimitManager.CanCall(account, "GetOrders", tenMinutes));
            // Just after marking, the time left lies between nine and ten minutes.
            Assert.InRange(RateLimitManager.CooldownRemaining(account, "GetOrders", tenMinutes),
                TimeSpan.FromMinutes(9), tenMinutes);
            // A different call name, or a different key such as the same digits with a 0 appended,
            // is not blocked.
            Assert.True(RateLimitManager.CanCall(account, "GetSellerEvents", tenMinutes));
            Assert.True(RateLimitManager.CanCall(account + "0", "GetOrders", tenMinutes));

            // A new mark replaces the window; one that has already ended unlocks the call.
            RateLimitManager.MarkCalled(account, "GetOrders", TimeSpan.FromSeconds(-1));
            // The mark with a window of minus one second has already expired, so the call is open
            // again.
            Assert.True(RateLimitManager.CanCall(account, "GetOrders", tenMinutes));
            Assert.Equal(TimeSpan.Zero, RateLimitManager.CooldownRemaining(account, "GetOrders", tenMinutes));
        }

        [Fact]
        public async Task Usage_limit_backoff_holds_in_memory_when_the_database_cannot_be_reached()
        {
            var account = NewAccountKey();
            var userId = int.Parse(account.Split(':')[0]);
            var sixHours = TimeSpan.FromHours(6);

            // The in-memory mark comes first, then the save and load against a database that
            // cannot be reached; both must finish without throwing.
            RateLimitManager.MarkCalled(account, "TradingApiUsageLimit", sixHours);
            await RateLimitManager.PersistToDatabaseAsync(UnreachableDatabase, userId, 1, "TradingApiUsageLimit", sixHours);
            await RateLimitManager.LoadFromDatabaseAsync(UnreachableDatabase, userId, 1);

            // A failed load does not clear the in-memory mark.
            Assert.False(RateLimitManager.CanCall(account, "TradingApiUsageLimit", sixHours));
        }

        [Fact]
        public void Usage_limit_errors_are_recognised_anywhere_in_the_exception_chain()
        {
            var wrapped = new InvalidOperationException("GetItem failed",
                new Exception("eBay replied HTTP 429 Too Many Requests"));

            // The 429 sits only in the inner exception's message, yet it is still found.
            Assert.True(EbaySyncService.IsEbayUsageLimitError(wrapped));
            Assert.False(EbaySyncService.IsEbayUsageLimitError(new Exception("Invalid item ID")));
        }

        [Fact]
        public void Order_net_profit_is_price_times_quantity_plus_shipping_minus_all_fees()
        {
            var order = new SalesOrder
            {
                SalePrice = 10m,
                QuantitySold = 2,
                ShippingCost = 5m,
                EbayFee = 3m,
                PaymentProcessingFee = 1m,
                PromotedListingFee = 0.5m
            };

            // Subtotal is 10 × 2 + 5 = 25.
            Assert.Equal(25m, order.Subtotal);
            // Fees: 3 + 1 + 0.5 = 4.5.
            Assert.Equal(4.5m, order.TotalFees);
            // Net profit is 25 − 4.5 = 20.5.
            Assert.Equal(20.5m, order.NetProfit);
        }
    }
}
