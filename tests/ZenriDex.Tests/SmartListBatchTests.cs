/*
 * Runs SmartListBatch.RunAsync over three rows with local Analyze delegates and a WriteAll
 * delegate that records each write. The batch writes every draft in a single call only once all
 * rows have been analysed; otherwise it returns false and writes nothing. Drafts already made wait
 * in the shared pending dictionary between runs, and transient AI errors are retried within the
 * same run. xUnit makes a new instance per test, so these fields start empty each time.
 */
using Calrator.Models;
using ZenriDex;
using Xunit;

namespace ZenriDex.Tests
{
    public class SmartListBatchTests
    {
        private readonly List<SmartListRow> _rows = Enumerable.Range(1, 3)
            .Select(n => new SmartListRow { RowNumber = n, Hint = "row " + n })
            .ToList();
        /// <summary>
        /// Passed to every run, so drafts staged in a failed run are still there for the retry.
        /// </summary>
        private readonly Dictionary<SmartListRow, PendingSmartListDraft> _pending = new();
        private readonly List<List<string>> _writes = new();
        private readonly List<string> _analyzed = new();

        /// <summary>
        /// Records the titles each write call receives and assigns ListingId 100, 101, 102 in the
        /// order given, as a save would.
        /// </summary>
        private Task WriteAll(IReadOnlyList<PendingSmartListDraft> drafts)
        {
            _writes.Add(drafts.Select(d => d.Listing.Title).ToList());
            for (int i = 0; i < drafts.Count; i++)
                drafts[i].Listing.ListingId = 100 + i;
            return Task.CompletedTask;
        }

        private static PendingSmartListDraft Draft(SmartListRow row) =>
            new PendingSmartListDraft { Listing = new ListingRow { Title = row.Hint } };

        [Fact]
        public async Task AFailedRowHoldsBackTheBatchUntilItIsReadyThenEveryRowIsWrittenInRowOrder()
        {
            bool rowTwoFails = true;
            Task<PendingSmartListDraft> Analyze(SmartListRow row)
            {
                _analyzed.Add(row.Hint);
                if (row.RowNumber == 2 && rowTwoFails)
                    throw new InvalidOperationException("Gemini rejected the API key or project access.");
                return Task.FromResult(Draft(row));
            }

            // Row 2 throws a non-transient error, so the run returns false.
            Assert.False(await SmartListBatch.RunAsync(_rows, _pending, Analyze, WriteAll));

            Assert.Empty(_writes);
            // Rows 1 and 3 are staged and waiting; only row 2 shows Failed.
            Assert.Equal(new[] { "Ready - Waiting", "Failed", "Ready - Waiting" }, _rows.Select(r => r.Status));
            Assert.All(_rows, r => Assert.False(r.IsCreated));

            rowTwoFails = false;
            // Only row 2 is analysed again; the batch is now complete and the single write takes
            // all three rows.
            Assert.True(await SmartListBatch.RunAsync(_rows, _pending, Analyze, WriteAll));

            Assert.Equal(new[] { "row 1", "row 2", "row 3" }, Assert.Single(_writes));
            // Ids come back to rows by position: row 1 gets 100, row 3 gets 102.
            Assert.Equal(new long?[] { 100, 101, 102 }, _rows.Select(r => r.CreatedListingId));
            // The retry sent only the failed row again; the staged rows were kept.
            Assert.Equal(new[] { "row 1", "row 2", "row 3", "row 2" }, _analyzed);
            // Written drafts leave the pending dictionary.
            Assert.Empty(_pending);
        }

        [Fact]
        public async Task ATransientFailureIsRetriedUpToThreeTimesWithinTheSameBatch()
        {
            var statuses = new List<string>();
            Task<PendingSmartListDraft> Analyze(SmartListRow row)
            {
                if (row.RowNumber == 2)
                {
                    statuses.Add(row.Status);
                    // The first three calls for row 2 throw a 503, and the fourth succeeds.
                    if (statuses.Count <= 3)
                        throw new SmartListTransientAiException(503, "Gemini is temporarily unavailable.");
                }
                return Task.FromResult(Draft(row));
            }

            Assert.True(await SmartListBatch.RunAsync(_rows, _pending, Analyze, WriteAll));

            // The status is set before each call, so the first attempt shows Analyzing and each
            // retry shows its count.
            Assert.Equal(new[] { "Analyzing", "Auto retry 1 of 3", "Auto retry 2 of 3", "Auto retry 3 of 3" }, statuses);
            Assert.Equal(new[] { "row 1", "row 2", "row 3" }, Assert.Single(_writes));
        }

        [Fact]
        public async Task AFourthTransientFailureLeavesTheRowFailedAndWritesNothing()
        {
            int calls = 0;
            Task<PendingSmartListDraft> Analyze(SmartListRow row)
            {
                if (row.RowNumber == 3)
                {
                    calls++;
                    throw new SmartListTransientAiException(429, "Gemini is rate-limited.");
                }
                return Task.FromResult(Draft(row));
            }

            Assert.False(await SmartListBatch.RunAsync(_rows, _pending, Analyze, WriteAll));

            // One first attempt plus three retries makes four calls, then the row is left failed.
            Assert.Equal(4, calls);
            Assert.Equal("Failed", _rows[2].Status);
            Assert.Empty(_writes);
        }
    }
}
