/*
 * Submits the selected listing rows to eBay. Rows that are not editable are dropped first, the
 * rest are validated, and the user must confirm. Each row is then saved, reloaded from the
 * repository and handed to a submit service one at a time. The row open in the editor gets special
 * handling: its editor state is pushed into the model and autosaved before it is submitted. Its
 * description HTML is captured up front so it can be put back if the reload after the loop leaves
 * the editor blank. A failure is recorded against its row and the loop moves on, and a final toast
 * and status line sum up the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Calrator.Helpers;
using Calrator.Models;
using Calrator.Services;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        // ═══════════════════════════════════════════════════════════════════════
        //  SubmitSelectedListings
        // ═══════════════════════════════════════════════════════════════════════

        private async Task SubmitSelectedListings(List<ListingRow> listings)
        {
            // An empty selection returns at once, with no toast and no change to the status text.
            if (listings.Count == 0)
            {
                return;
            }

            // 1. Skip (don't just block) non-editable listings. If the user
            //    has ticked 40 cells and 3 of them are Completed, the other 37
            //    should still submit — only those 3 are excluded.
            var skipped = listings.Where(l => !IsEditable(l)).ToList();
            if (skipped.Count > 0)
            {
                // The reassignment replaces the list for every later step, including the confirm
                // counts and the final summary; for example, 40 ticked with 3 not editable leaves
                // 37.
                listings = listings.Where(IsEditable).ToList();
                string skipMsg = skipped.Count == 1
                    ? $"\"{skipped[0].Title?.Truncate(45)}\" is {skipped[0].Status} and cannot be submitted."
                    : $"{skipped.Count} listing(s) are Completed or Ended and cannot be submitted — they were skipped.";
                if (listings.Count == 0)
                {
                    ShowToast("ℹ️", skipMsg, "#1E40AF", "#EFF6FF", "#DBEAFE", autoDismiss: false);
                    lblStatus.Text = "Nothing to submit.";
                    return;
                }
                ShowToast("ℹ️", skipMsg + $" Submitting the remaining {listings.Count}.",
                    "#1E40AF", "#EFF6FF", "#DBEAFE", autoDismiss: false);
            }

            // 2. Validate
            var failMessages = new List<string>();
            foreach (var l in listings)
            {
                // Only the first error of each listing is reported, labelled with its title or,
                // when the title is empty, its ID.
                var errs = ValidateListing(l);
                if (errs.Count > 0)
                    failMessages.Add($"• {(!string.IsNullOrEmpty(l.Title) ? l.Title.Truncate(40) : $"ID {l.ListingId}")}: {errs[0]}");
            }
            if (failMessages.Count > 0)
            {
                // With six failures, the message shows four lines followed by "... and 2 more".
                string msg = failMessages.Count <= 4
                    ? string.Join("\n", failMessages)
                    : string.Join("\n", failMessages.Take(4)) + $"\n... and {failMessages.Count - 4} more";
                MessageBox.Show($"{failMessages.Count} listing(s) failed validation:\n\n{msg}\n\nFix these before submitting.",
                    "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Any single validation failure blocks the whole batch, unlike the non-editable
                // rows, which are only skipped.
                return;
            }

            // 3. Pre-flight confirm
            bool isRevise = listings.Count == 1 && !string.IsNullOrEmpty(listings[0].EbayItemId);
            bool isSubmit = listings.Count == 1 && string.IsNullOrEmpty(listings[0].EbayItemId);
            int reviseCount = listings.Count(l => !string.IsNullOrEmpty(l.EbayItemId));
            int createCount = listings.Count - reviseCount;
            string confirmMsg, confirmTitle;
            if (isRevise)
            {
                confirmMsg = "Submit your changes to this listing on eBay?\n\n" +
                             "The live listing will update immediately.";
                confirmTitle = "Revise on eBay";
            }
            else if (isSubmit)
            {
                confirmMsg = "Submit this listing to eBay now?\n\n" +
                             "It will go live immediately.";
                confirmTitle = "Submit to eBay";
            }
            else
            {
                // For example, 5 listings where 2 have an eBay item ID reads "3 listing(s) will be
                // created, 2 listing(s) will be revised."
                string action = reviseCount > 0 && createCount > 0
                    ? $"{createCount} listing(s) will be created, {reviseCount} listing(s) will be revised."
                    : reviseCount > 0
                        ? $"{reviseCount} listings — all will be revised on eBay."
                        : $"{createCount} listings — all will go live on eBay.";
                confirmMsg = $"Submit {listings.Count} listings to eBay now?\n\n{action}\n\n" +
                             "Changes go live immediately.";
                confirmTitle = "Submit to eBay";
            }
            // Any answer other than Yes, including closing the dialog, returns before the buttons
            // are disabled or anything is sent.
            if (MessageBox.Show(confirmMsg, confirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            {
                return;
            }

            // 4. Submit each one
            SetSubmitButtonsEnabled(false);
            // Submit buttons are disabled for the whole loop and re-enabled after it, so a second
            // batch cannot start while this one runs.
            int okCount = 0, failCount = 0;
            var failures = new List<string>();

            // Capture the editor's current Description + the ID it belongs to
            // BEFORE the loop, so it can be put back if the reload after the
            // submit leaves the editor empty.
            long? submittedEditedId = null;
            string submittedEditedHtml = null;
            if (_currentlyEditing != null)
            {
                submittedEditedId = _currentlyEditing.ListingId;
                // The HTML is read from the live editor before the first submit, because the
                // reload after the loop may clear it.
                submittedEditedHtml = await GetDescEditorHtmlAsync();
            }

            for (int i = 0; i < listings.Count; i++)
            {
                var l = listings[i];
                bool revising = !string.IsNullOrEmpty(l.EbayItemId);
                string progress = listings.Count == 1
                    ? (revising ? "Revising eBay listing..." : "Submitting to eBay...")
                    : $"{(revising ? "Revising" : "Submitting")} {i + 1} of {listings.Count}...";
                ShowToast("🚀", progress, "#1E40AF", "#EFF6FF", "#DBEAFE", autoDismiss: true);
                lblStatus.Text = progress;

                try
                {
                    // If this is the listing loaded in the editor right now,
                    // pull the editor's current state into it BEFORE we save/submit.
                    if (ReferenceEquals(l, _currentlyEditing))
                    {
                        // The editor's state must reach the model before the autosave, or the
                        // database would store the older values.
                        await PushEditorToModel(l);

                        // AutoSave first so the database is current.
                        if (_hasEditorChanges)
                            await AutoSaveAsync(l);
                    }

                    // The submit works from the stored row, not the grid object, so values the
                    // grid does not hold come from the database.
                    var fresh = await _listingRepo.GetByIdAsync(l.ListingId);
                    // This exception, like any service failure, is caught below and counted
                    // against this row only, and the loop continues.
                    if (fresh == null)
                        throw new Exception($"Listing ID {l.ListingId} not found in database.");

                    // Keep the editor's Description on the freshly loaded row.
                    if (ReferenceEquals(l, _currentlyEditing) && !string.IsNullOrWhiteSpace(l.Description))
                        fresh.Description = l.Description;

                    // The trading service is handed to the submit service so
                    // both work with the current account.
                    var tradingSvc = new EbayTradingService(AppSettings.ConnectionString, _currentAccountContext);
                    // Both services are built for each listing from the current account context,
                    // so every row is submitted under the same account and user ID.
                    var svc = new ListingSubmitService(AppSettings.ConnectionString, _currentAccountContext.UserId, tradingSvc);
                    var result   = await svc.SubmitAsync(new[] { fresh });

                    // Only one listing is passed in, so the first failure's error becomes this
                    // row's message.
                    if (result.FailCount > 0)
                        throw new Exception(result.Failed[0].Error);

                    // Fresh is a separate object from the grid row, so the item and offer IDs it
                    // carries after the submit are copied back; the single-listing success message
                    // reads the item ID from here.
                    l.EbayItemId = fresh.EbayItemId;   // reflect live listing state in UI
                    l.OfferId    = fresh.OfferId;
                    l.LastError  = null;
                    await SetListingSuccessInUiAsync(l);
                    okCount++;
                }
                catch (Exception ex)
                {
                    // The failure line keeps only the first 35 characters of the title and is
                    // paired with the exception message; the same message is shown on the row in
                    // the grid.
                    failCount++;
                    failures.Add($"• {l.Title?.Truncate(35)}: {ex.Message}");
                    await SetListingErrorInUiAsync(l.ListingId, ex.Message);
                }
            }

            SetSubmitButtonsEnabled(true);

            // Refresh the listings from the database after the cell-icon update.
            await LoadListingAsync();

            // Re-apply the captured Description if the reload left the editor
            // empty. Only applied to the listing that was actually loaded in
            // the editor.
            if (submittedEditedId.HasValue && submittedEditedHtml != null &&
                _currentlyEditing?.ListingId == submittedEditedId.Value)
            {
                // The captured HTML is written only when the editor is blank, so content that the
                // reload did bring back is never overwritten.
                string currentHtml = await GetDescEditorHtmlAsync();
                if (string.IsNullOrWhiteSpace(currentHtml))
                    await SetDescEditorHtmlAsync(submittedEditedHtml);
            }

            if (failCount == 0)
            {
                // A single listing's message shows the item ID copied onto the row during the
                // loop; a batch reports only the success count.
                string done = listings.Count == 1
                    ? (isRevise ? $"✓ eBay listing updated — Item ID: {listings[0].EbayItemId}"
                                : $"✓ Listed on eBay — Item ID: {listings[0].EbayItemId}")
                    : $"✓ {okCount} listing(s) submitted to eBay successfully";
                ShowToast("✅", done, "#166534", "#F0FDF4", "#DCFCE7", autoDismiss: false);
                lblStatus.Text = done;
            }
            else if (okCount == 0)
            {
                // Only the first collected failure is shown in the toast; the rest stay on their
                // rows.
                ShowToast("❌", $"All {failCount} submission(s) failed — " + failures.FirstOrDefault(), "#991B1B", "#FEF2F2", "#FEE2E2");
                lblStatus.Text = $"Submit failed ({failCount})";
            }
            else
            {
                ShowToast("⚠️", $"{okCount} succeeded, {failCount} failed — " + failures.FirstOrDefault(), "#92400E", "#FFFBEB", "#FEF3C7");
                lblStatus.Text = $"⚠ {okCount} ok, {failCount} failed";
            }
        }

        /// <summary>
        /// The five POINT fields follow the order of the Win32 MINMAXINFO structure, which holds
        /// them in sequence; changing that order would misplace every value read from it.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private struct POINT
        {
            /// <summary>
            /// The two 32-bit ints match the layout of the Win32 POINT structure.
            /// </summary>
            public int x;
            public int y;
        }
    }
}
