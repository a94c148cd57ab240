using Dapper;
using Newtonsoft.Json;
using Calrator.Data;
using Calrator.Licensing;
using Calrator.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;


namespace Calrator.Services
{
    /// <summary>
    /// Outcome of one SubmitAsync batch. Every listing ends up in exactly one of Succeeded or
    /// Failed.
    /// </summary>
    public class SubmitResult
    {
        public List<long> Succeeded { get; } = new List<long>();
        public List<(long ListingId, string Title, string Error)> Failed { get; } = new List<(long ListingId, string Title, string Error)>();

        public int SuccessCount => Succeeded.Count;
        public int FailCount => Failed.Count;

        public string Summary =>
            FailCount == 0
                ? $"{SuccessCount} listing(s) submitted to eBay successfully."
                : $"{SuccessCount} submitted successfully, {FailCount} failed and moved to Error folder.";
    }

    /// <summary>
    /// Pushes listings to eBay one at a time. A failure is recorded against its own row and does
    /// not stop the rest of the batch.
    /// </summary>
    public class ListingSubmitService
    {
        private readonly string _connectionString;
        private readonly int _userId;
        private readonly EbayTradingService _trading;
        private readonly PictureRepository _pictureRepo;

        public ListingSubmitService(
            string connectionString,
            int userId,
            EbayTradingService tradingService)
        {
            _connectionString = connectionString;
            _userId = userId;
            _trading = tradingService;
            _pictureRepo = new PictureRepository(connectionString);
        }

        // =====================================================================
        // SUBMIT ONE OR MANY LISTINGS
        // =====================================================================
        public async Task<SubmitResult> SubmitAsync(IEnumerable<ListingRow> listings)
        {
            var result = new SubmitResult();

            foreach (var listing in listings)
            {
                // These are reset for every listing, so a reservation from one row can never be
                // released or committed for another.
                string usageReservationToken = null;
                bool ebayListingCreated = false;
                var licenseClient = new LicenseClient();

                try
                {
                    // 1. Load and upload pictures
                    var pictures = await _pictureRepo.GetByListingIdAsync(listing.ListingId);
                    var hostedUrls = new List<string>();

                    // The flag comes from the database and not from the in-memory row, so it
                    // reflects the latest validation result.
                    var forcePictureRefresh = await HasGalleryPictureErrorAsync(listing.ListingId);

                    foreach (var pic in pictures)
                    {
                        // Listings flagged for a gallery-picture problem by the
                        // validation step are always rebuilt on their next submit:
                        // the stored EbayUrl may be the very reference that no
                        // longer resolves, so it cannot be trusted blindly.
                        if (forcePictureRefresh)
                        {
                            string rebuilt = null;

                            if (!string.IsNullOrWhiteSpace(pic.LocalPath) && File.Exists(pic.LocalPath))
                            {
                                // Re-host the stored file as it is.
                                rebuilt = await _trading.UploadPictureAsync(pic.LocalPath);
                            }
                            else if (!string.IsNullOrWhiteSpace(pic.EbayUrl))
                            {
                                // Original file is gone; fall back to the last known
                                // eBay reference by downloading it and re-hosting.
                                rebuilt = await RehostPictureFromUrlAsync(pic.EbayUrl);
                            }

                            // Covers both a missing file with no URL and an upload that returned
                            // nothing. Either way this listing fails here, before eBay is touched
                            // or a slot is reserved.
                            if (string.IsNullOrWhiteSpace(rebuilt))
                            {
                                throw new Exception(
                                    $"Picture {pic.SortOrder + 1} cannot be repaired because its original " +
                                    "file is missing and no usable eBay URL is available.");
                            }

                            hostedUrls.Add(rebuilt);
                            // The rebuilt URL is saved at once, so it is kept even if the revise
                            // fails later in this pass.
                            await UpdatePictureEbayUrlAsync(pic.PictureId, rebuilt);
                        }
                        else if (!string.IsNullOrEmpty(pic.EbayUrl))
                        {
                            // Already hosted on eBay, reuse it.
                            hostedUrls.Add(pic.EbayUrl);
                        }
                        else if (!string.IsNullOrEmpty(pic.LocalPath) && File.Exists(pic.LocalPath))
                        {
                            // New picture, upload and save the URL back.
                            var url = await _trading.UploadPictureAsync(pic.LocalPath);
                            hostedUrls.Add(url);
                            await UpdatePictureEbayUrlAsync(pic.PictureId, url);
                        }
                    }

                    // Without a forced refresh, a picture with neither a URL nor a local file is
                    // skipped silently. With a forced refresh, any gap aborts the listing, so a
                    // partial set of pictures is never sent.
                    if (forcePictureRefresh && pictures.Count > 0 && hostedUrls.Count != pictures.Count)
                    {
                        throw new Exception(
                            "Not all picture-error images could be rebuilt, so the eBay listing was not revised.");
                    }

                    // 2. Create or revise on eBay
                    var alreadyOnEbay = !string.IsNullOrEmpty(listing.EbayItemId);

                    if (alreadyOnEbay)
                    {
                        await _trading.ReviseItemFullAsync(listing, hostedUrls);
                    }
                    else
                    {
                        // Only new listings consume the monthly allowance. Revisions never
                        // reserve.
                        var reservation = await licenseClient.ReserveNewListingAsync();
                        if (!reservation.Allowed)
                        {
                            throw new Exception(reservation.Message ?? "Calrator could not verify your monthly listing allowance.");
                        }

                        usageReservationToken = reservation.UsageReservationToken;
                        // When licensing is off, an empty token is allowed and the commit and
                        // release steps are both skipped.
                        if (LicensingSettings.Enabled && string.IsNullOrWhiteSpace(usageReservationToken))
                        {
                            throw new Exception("Calrator could not reserve this listing against your monthly plan limit. Try again.");
                        }

                        var ebayItemId = await _trading.AddItemAsync(listing, hostedUrls);
                        // This is set straight after AddItem returns. From here on, a failure must
                        // not release the slot, because the eBay listing already exists.
                        ebayListingCreated = true;

                        listing.EbayItemId = ebayItemId;

                        if (!string.IsNullOrWhiteSpace(usageReservationToken))
                        {
                            // The eBay listing is already live at this point. Retry the licence commit a few times
                            // so the shared monthly allowance cannot drift from the listings actually created.
                            LicenseCheckResult commitResult = null;
                            // Makes up to 3 commit attempts with waits of 500 ms and then 1000 ms
                            // between them. If all 3 fail, the listing is still counted as a
                            // success.
                            for (var attempt = 0; attempt < 3; attempt++)
                            {
                                commitResult = await licenseClient.CommitListingReservationAsync(usageReservationToken);
                                if (commitResult.Allowed)
                                {
                                    break;
                                }

                                if (attempt < 2)
                                {
                                    await Task.Delay(500 * (attempt + 1));
                                }
                            }
                        }
                    }

                    // 3. Mark as synced and clear any stale gallery-error flag now
                    // that this revise has gone through with the rebuilt pictures.
                    await SetListingSuccessAsync(listing.ListingId, listing.EbayItemId, forcePictureRefresh);
                    result.Succeeded.Add(listing.ListingId);
                }
                catch (Exception ex)
                {
                    // eBay did not create a listing, so return this row's reserved
                    // monthly slot before moving on to any other selected row.
                    if (!string.IsNullOrWhiteSpace(usageReservationToken) && !ebayListingCreated)
                    {
                        // This runs only when eBay created nothing. If AddItem succeeded but a
                        // later step threw, the reservation is left in place and the row is still
                        // marked Error.
                        await licenseClient.ReleaseListingReservationAsync(usageReservationToken);
                    }

                    await SetListingErrorAsync(listing.ListingId, ex.Message);
                    result.Failed.Add((listing.ListingId, listing.Title, ex.Message));
                }

                // This only matters on the success path. The catch block has already finished with
                // the token.
                usageReservationToken = null;
            }

            return result;
        }

        // =====================================================================
        // DB helpers
        // =====================================================================
        private async Task SetListingSuccessAsync(
            long listingId, string ebayItemId, bool clearGalleryPictureError)
        {
            // Every update is scoped by UserID, so a ListingId belonging to another user matches
            // no row and changes nothing.
            using (var conn = new SqlConnection(_connectionString))
            {
                // The gallery flag is cleared only when this pass rebuilt the pictures. Otherwise
                // the stored value is written back unchanged.
                await conn.ExecuteAsync(@"UPDATE Listing SET
                    IsSynced   = 1,
                    EbayItemId = @ebayItemId,
                    Status     = 'Active',
                    LastError  = NULL,
                    HasGalleryPictureError = CASE WHEN @clearGalleryPictureError = 1 THEN 0 ELSE HasGalleryPictureError END,
                    UpdatedAt  = GETDATE()
                  WHERE ListingID = @listingId AND UserID = @userId",
                    new { listingId, ebayItemId, userId = _userId, clearGalleryPictureError });
            }
        }

        /// <summary>
        /// Messages are cut to the first 2000 characters. A null error is stored as NULL.
        /// </summary>
        private async Task SetListingErrorAsync(long listingId, string error)
        {
            // Truncate long eBay error messages so they fit nicely in the status column
            if (error?.Length > 2000)
                error = error.Substring(0, 2000);

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.ExecuteAsync(@"UPDATE Listing SET
                    Status    = 'Error',
                    LastError = @error,
                    UpdatedAt = GETDATE()
                  WHERE ListingID = @listingId AND UserID = @userId",
                    new { listingId, error, userId = _userId });
            }
        }

        /// <summary>
        /// Reads the per-listing flag stamped by the Validation step (the one that
        /// checks link-free pictures against eBay). Scoped by UserID so one user can
        /// never see another tenant's flag, mirroring every other write in
        /// this file.
        /// </summary>
        private async Task<bool> HasGalleryPictureErrorAsync(long listingId)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                // Returns false both when the flag is NULL and when no row matches this listing
                // and user.
                return await conn.ExecuteScalarAsync<bool>(
                    @"SELECT CAST(ISNULL(HasGalleryPictureError, 0) AS bit)
                  FROM Listing
                  WHERE ListingID = @listingId AND UserID = @userId",
                    new { listingId, userId = _userId });
            }
        }

        /// <summary>
        /// Last-resort rebuild for a picture whose original file is gone: downloads
        /// the image at its last known EbayUrl and re-hosts it afresh. Only reached
        /// when the stored file cannot be found, never as a preference over it.
        /// </summary>
        private async Task<string> RehostPictureFromUrlAsync(string sourceUrl)
        {
            string tempPath = null;

            try
            {
                // Keep the real extension from the source so eBay reads the file type
                // correctly; default to .jpg when the URL carries no recognisable one.
                string extension = ".jpg";
                // Only the path is read, so a query string does not affect the extension. An
                // extension longer than 6 characters, including the dot, is ignored and .jpg is
                // used.
                if (Uri.TryCreate(sourceUrl, UriKind.Absolute, out var sourceUri))
                {
                    var urlExtension = Path.GetExtension(sourceUri.AbsolutePath);
                    if (!string.IsNullOrWhiteSpace(urlExtension) && urlExtension.Length <= 6)
                    {
                        extension = urlExtension;
                    }
                }

                // The GUID keeps concurrent repairs from sharing a temp file name.
                tempPath = Path.Combine(
                    Path.GetTempPath(),
                    $"Calrator-PictureRepair-{Guid.NewGuid():N}{extension}");

                byte[] bytes;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("Calrator/1.0");
                    bytes = await http.GetByteArrayAsync(sourceUrl);
                }

                if (bytes == null || bytes.Length == 0)
                {
                    throw new Exception("The saved picture URL returned an empty image.");
                }

                await Task.Run(() => File.WriteAllBytes(tempPath, bytes));

                return await _trading.UploadPictureAsync(tempPath);
            }
            catch (Exception ex)
            {
                // The original error is kept as the inner exception, while the message shown in
                // the status column gets the wrapped text.
                throw new Exception(
                    "The original picture file is unavailable and the saved eBay picture URL could not be re-hosted: " +
                    ex.Message,
                    ex);
            }
            finally
            {
                // The temp file is removed on both success and failure. A failed delete is ignored
                // so it cannot hide the real result.
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// This update is not scoped by UserID. The picture ids come from GetByListingIdAsync for
        /// the listing being submitted.
        /// </summary>
        private async Task UpdatePictureEbayUrlAsync(int pictureId, string ebayUrl)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.ExecuteAsync(
                    "UPDATE Pictures SET EbayUrl = @ebayUrl WHERE PictureID = @pictureId",
                    new { ebayUrl, pictureId });
            }
        }
    }
}
