using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenriDex
{
    /// <summary>
    /// The Smart List batch rule: every row not yet created is analysed (a transient failure is
    /// retried up to three times), ready rows are held as PendingSmartListDraft, and only when every
    /// row is ready are all drafts written together, in row order. The analysis and the write are
    /// handed in by the caller.
    /// </summary>
    internal static class SmartListBatch
    {
        public const int MaxAutoRetries = 3;

        /// <summary>
        /// A staged draft is reused only while the row's inputs still give this signature.
        /// </summary>
        public static string InputSignature(SmartListRow row)
        {
            return string.Join("|", new[] { row.Hint, row.LabelLetters, row.LabelNumber, row.Price, row.StoreCategoryId ?? "", row.EbayCategoryId ?? "" }
                .Concat(row.AssignedPhotos));
        }

        /// <summary>
        /// Returns true when the batch was written; false when a row still needs attention, in
        /// which case nothing was written and the ready rows stay in pending for Retry Failed.
        /// </summary>
        public static async Task<bool> RunAsync(
            IList<SmartListRow> rows,
            IDictionary<SmartListRow, PendingSmartListDraft> pending,
            Func<SmartListRow, Task<PendingSmartListDraft>> analyze,
            Func<IReadOnlyList<PendingSmartListDraft>, Task> writeAll)
        {
            var open = rows.Where(r => !r.IsCreated).ToList();
            foreach (var row in open)
            {
                string signature = InputSignature(row);
                if (pending.TryGetValue(row, out var staged) && staged.InputSignature == signature)
                    continue;
                pending.Remove(row);

                for (int attempt = 0; ; attempt++)
                {
                    row.Status = attempt == 0 ? "Analyzing" : $"Auto retry {attempt} of {MaxAutoRetries}";
                    try
                    {
                        var draft = await analyze(row);
                        draft.InputSignature = signature;
                        pending[row] = draft;
                        row.Status = "Ready - Waiting";
                        row.StatusDetail = "Analyzed and staged; written when every row is ready.";
                        break;
                    }
                    catch (SmartListTransientAiException ex) when (attempt < MaxAutoRetries)
                    {
                        row.StatusDetail = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        row.Status = "Failed";
                        row.StatusDetail = ex.Message;
                        break;
                    }
                }
            }

            if (open.Count == 0 || open.Any(r => !pending.ContainsKey(r)))
                return false;

            var drafts = open.Select(r => pending[r]).ToList();
            await writeAll(drafts);

            foreach (var row in open)
            {
                row.CreatedListingId = pending[row].Listing.ListingId;
                row.Status = "Created";
                row.StatusDetail = $"Work In Progress listing #{row.CreatedListingId}.";
                pending.Remove(row);
            }
            return true;
        }
    }
}
