/*
 * Turns mobile listing drafts into stored draft listings. It matches free text to leaf eBay
 * categories, conditions and item specifics from SQL Server category tables, saves uploaded photos
 * under sequentially numbered names in a per-day folder, and inserts the listing with its picture
 * rows in one transaction. CreateWipAsync drives the main path: it validates and cases the title,
 * reserves and writes photo files, then inside the transaction checks the account and resolves
 * category, policy and location defaults, condition and specifics before the inserts. Settings
 * shared with a desktop install are read fresh on each call from JSON and text files under the
 * user's application-data folders, and a session-context file takes precedence where it matches
 * the user and account. All matching uses the same Normalize, Tokenize and ScoreText helpers with
 * fixed score thresholds.
 */
using System.Net.Http.Json;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Calrator.Mobile.Api.Models;

namespace Calrator.Mobile.Api.Services;

/// <summary>
/// Instance state is three strings fixed at construction; everything else is read from the database
/// or from per-user files on each call.
/// </summary>
public sealed class CalratorDatabaseService
{
    /// <summary>
    /// Tokenize drops these words when scoring, so shared filler such as "and" or "other" never
    /// earns token points; lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "the", "of", "for", "to", "in", "on", "with", "by", "from", "item", "items", "other"
    };

    /// <summary>
    /// Static, so one lock serializes daily photo number reservations for every instance in this
    /// process; without it two uploads could compute the same next number.
    /// </summary>
    private static readonly object DailyPhotoNumberLock = new();

    /// <summary>
    /// A scored category candidate. FullPath is the › joined ancestor path used for scoring and
    /// tie-breaking, and a Score of 999 marks a direct id hit rather than a text match.
    /// </summary>
    private sealed class EbayCategoryMatch
    {
        public string CategoryId { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string FullPath { get; set; } = "";
        public double Score { get; set; }
    }

    private readonly string _connectionString;
    private readonly string _uploadRoot;
    private readonly string _sessionContextFile;
    /// <summary>
    /// GetListingStyle returns this when the user has no override file or the file lacks a usable
    /// titleInstructions value.
    /// </summary>
    private const string DefaultTitleStyleInstructions =
        "For newspapers, magazines, dated publications, books, and similar dated paper items: start with the 4-digit YEAR, then the full MONTH and DAY, then the publication/name, then the main headline or subject. Do not add generic words such as Vintage unless I specifically ask for them. For other products, lead with brand/maker, then model/item, then the most important identifying variant. Keep the title natural and under 80 characters.";

    private const string DefaultDescriptionStyleInstructions =
        "Write a concise factual eBay description in 2 to 3 sentences. Start by identifying exactly what the item is, including publication/brand/date/model when known. Then mention the most important visible subject, headline, edition, model, or identifying details. Do not guess condition, authenticity, rarity, or value. End with: Please review the photos and ask any questions you may have.";

    /// <summary>
    /// Missing keys become empty strings. An empty connection string is only reported when a query
    /// first needs a connection, and the upload root is resolved here and again on each upload.
    /// </summary>
    public CalratorDatabaseService(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _connectionString = config["Calrator:ConnectionString"]?.Trim() ?? "";
        _uploadRoot = ResolveUploadRoot(config["Calrator:UploadRoot"]?.Trim() ?? "");
        _sessionContextFile = config["Calrator:SessionContextFile"]?.Trim() ?? "";
    }

    /// <summary>
    /// Returns an unopened connection. Callers either open it themselves or, as in
    /// GetAccountsAsync, let Dapper open and close it around the query.
    /// </summary>
    private SqlConnection OpenConnection()
    {
        if (string.IsNullOrWhiteSpace(_connectionString))
            throw new InvalidOperationException("Set Calrator:ConnectionString in appsettings.json before starting the mobile server.");

        return new SqlConnection(_connectionString);
    }

    /// <summary>
    /// Precedence is the UploadRoot string in the desktop settings.json, then the configured value,
    /// then the built-in folder. Path.GetFullPath makes the result absolute, so a relative setting
    /// resolves against the process working directory. Because each upload calls this again, a
    /// changed desktop setting takes effect without a restart.
    /// </summary>
    private static string ResolveUploadRoot(string configuredRoot)
    {
        // One source of truth for both the Desktop app and the Web API.
        var root = string.IsNullOrWhiteSpace(configuredRoot)
            ? @"C:\ProgramData\Calrator\MobileUploads"
            : configuredRoot.Trim();

        // A missing or malformed file, or a non-string or blank UploadRoot, leaves root at the
        // configured value.
        try
        {
            var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calrator", "Mobile", "settings.json");
            if (File.Exists(settings))
            {
                using var json = JsonDocument.Parse(File.ReadAllText(settings));
                if (json.RootElement.TryGetProperty("UploadRoot", out var saved)
                    && saved.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(saved.GetString()))
                {
                    root = saved.GetString()!.Trim();
                }
            }
        }
        catch
        {
            // The appsettings value is a safe fallback if the Desktop setting is unreadable.
        }

        return string.IsNullOrWhiteSpace(root) ? @"C:\ProgramData\Calrator\MobileUploads" : Path.GetFullPath(root);
    }

    /// <summary>
    /// Starts from the built-in instructions and replaces each one only with a non-blank string
    /// from the per-user JSON file; a missing file returns both defaults.
    /// </summary>
    public (string TitleInstructions, string DescriptionInstructions) GetListingStyle(int userId)
    {
        var title = DefaultTitleStyleInstructions;
        var description = DefaultDescriptionStyleInstructions;

        try
        {
            var settingsFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calrator", "SmartListDefaults", $"user-{userId}-listing-style.json");

            if (!File.Exists(settingsFile))
                return (title, description);

            using var document = JsonDocument.Parse(File.ReadAllText(settingsFile));

            // GetString throws for non-string values, which lands in the catch and keeps whatever
            // was already read.
            if (document.RootElement.TryGetProperty("titleInstructions", out var titleElement)
                && !string.IsNullOrWhiteSpace(titleElement.GetString()))
            {
                title = titleElement.GetString()!.Trim();
            }

            if (document.RootElement.TryGetProperty("descriptionInstructions", out var descriptionElement)
                && !string.IsNullOrWhiteSpace(descriptionElement.GetString()))
            {
                description = descriptionElement.GetString()!.Trim();
            }
        }
        catch
        {
            // Keep the instructions read so far; the rest stay at their defaults.
        }

        return (title, description);
    }

    /// <summary>
    /// Reads the shared session-context file fresh on each call and returns it only when both
    /// UserId and AccountId match the caller. A missing path, an unreadable file, bad JSON or a
    /// mismatch all give null, so callers fall back to other sources.
    /// </summary>
    private MobileSmartListSessionContext? GetSessionContext(int userId, int accountId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_sessionContextFile) || !File.Exists(_sessionContextFile))
                return null;

            var context = JsonSerializer.Deserialize<MobileSmartListSessionContext>(File.ReadAllText(_sessionContextFile), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (context is null || context.UserId != userId || context.AccountId != accountId)
                return null;

            return context;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Precedence: a matching session context decides first, then a boolean AutoCapitalizeTitle in
    /// the roaming preferences.json; otherwise the trimmed title comes back unchanged. Upper-casing
    /// is culture-invariant, so "1969 moon landing" becomes "1969 MOON LANDING". A null title
    /// yields an empty string.
    /// </summary>
    public string ApplyDesktopTitleCasing(string title, int userId, int accountId)
    {
        var sanitized = (title ?? "").Trim();
        if (sanitized.Length == 0)
            return sanitized;

        var context = GetSessionContext(userId, accountId);
        if (context is not null)
        {
            return context.AutoCapitalizeTitle
                ? sanitized.ToUpperInvariant()
                : sanitized;
        }

        try
        {
            var prefsFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Calrator",
                "preferences.json");

            if (File.Exists(prefsFile))
            {
                using var prefsDoc = JsonDocument.Parse(File.ReadAllText(prefsFile));
                // Only a JSON true or false counts. A string such as "true" is ignored and the
                // title stays as entered.
                if (prefsDoc.RootElement.TryGetProperty("AutoCapitalizeTitle", out var autoCapsElement)
                    && (autoCapsElement.ValueKind == JsonValueKind.True || autoCapsElement.ValueKind == JsonValueKind.False))
                {
                    return autoCapsElement.GetBoolean()
                        ? sanitized.ToUpperInvariant()
                        : sanitized;
                }
            }
        }
        catch
        {
            // Unreadable preferences leave the title as entered.
        }

        return sanitized;
    }

    /// <summary>
    /// Unlike GetSessionContext, this checks only the user, so it reports the account chosen in the
    /// session for that user; any failure or mismatch gives null.
    /// </summary>
    public int? GetPreferredAccountId(int userId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_sessionContextFile) || !File.Exists(_sessionContextFile))
                return null;

            var context = JsonSerializer.Deserialize<MobileSmartListSessionContext>(File.ReadAllText(_sessionContextFile), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return context?.UserId == userId ? context.AccountId : null;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Lists active accounts joined to their users, ordered by user and then account. The user
    /// label falls back from display name to email to an empty string.
    /// </summary>
    public async Task<List<AccountOption>> GetAccountsAsync()
    {
        using var conn = OpenConnection();
        const string sql = @"
SELECT ea.UserID AS UserId,
       ea.AccountID AS AccountId,
       COALESCE(u.DisplayName, u.Email, '') AS UserDisplayName,
       COALESCE(ea.DisplayName, '') AS AccountDisplayName,
       COALESCE(ea.EbayUserID, '') AS EbayUserId
FROM dbo.EbayAccounts ea
JOIN dbo.Users u ON u.UserID = ea.UserID
WHERE ea.IsActive = 1
ORDER BY ea.UserID, ea.AccountID;";

        var rows = await conn.QueryAsync<AccountOption>(sql);
        return rows.ToList();
    }

    /// <summary>
    /// Fills the three category fields only when FindBestEbayCategoryAsync finds a leaf scoring at
    /// least 8; otherwise the analysis is left as it was. A null analysis does nothing.
    /// </summary>
    public async Task EnrichCategoryAsync(SmartListAnalysis analysis, int userId)
    {
        if (analysis is null) return;

        using var conn = OpenConnection();
        await conn.OpenAsync();

        var category = await FindBestEbayCategoryAsync(conn, null, userId, analysis.Category, analysis.Title, analysis.Item, analysis.Publication, analysis.Subject, analysis.ItemSpecifics, CancellationToken.None);
        if (category is null) return;

        analysis.EbayCategoryId = category.CategoryId;
        analysis.EbayCategoryName = category.CategoryName;
        analysis.EbayCategoryPath = category.FullPath;
    }

    /// <summary>
    /// Needs a numeric category id and at least one specific. If the category has no definitions,
    /// or none of the incoming names map to one, the original specifics are kept rather than
    /// cleared.
    /// </summary>
    public async Task NormalizeItemSpecificsAsync(SmartListAnalysis analysis)
    {
        if (analysis is null || !long.TryParse(analysis.EbayCategoryId, out var categoryId)) return;
        if (analysis.ItemSpecifics is null || analysis.ItemSpecifics.Count == 0) return;

        using var conn = OpenConnection();
        await conn.OpenAsync();
        var definitions = await LoadSpecificDefinitionsAsync(conn, null, categoryId, CancellationToken.None);
        if (definitions.Count == 0) return;

        var normalized = NormalizeSpecifics(analysis.ItemSpecifics, definitions);
        if (normalized.Count > 0)
            analysis.ItemSpecifics = normalized.Select(kvp => new SmartListSpecific { Name = kvp.Key, Value = kvp.Value }).ToList();
    }

    /// <summary>
    /// Checks, in order, that a photo is present, that it is within 20 MB (20,971,520 bytes) and
    /// that its content type starts with image/. It then writes the photo into the next free number
    /// in today's folder and returns the full path.
    /// </summary>
    public async Task<string> SaveCameraPhotoAsync(IFormFile photo, CancellationToken cancellationToken)
    {
        if (photo is null || photo.Length <= 0)
            throw new InvalidOperationException("A photo is required.");

        if (photo.Length > 20 * 1024 * 1024)
            throw new InvalidOperationException("That photo is larger than 20 MB.");

        if (string.IsNullOrWhiteSpace(photo.ContentType) ||
            !photo.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only image files can be saved from Camera mode.");
        }

        var uploadRoot = ResolveUploadRoot(_uploadRoot);
        // Folder names use local time as month-day-year with no zero padding, so single-digit
        // months and days stay one digit.
        var dayFolder = Path.Combine(uploadRoot, DateTime.Now.ToString("M-d-yyyy", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dayFolder);

        // The reserved file already exists empty, so FileMode.Create below overwrites that
        // placeholder.
        var outPath = ReserveDailyPhotoPaths(dayFolder, 1)[0];
        try
        {
            await using var target = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await photo.CopyToAsync(target, cancellationToken);
            return outPath;
        }
        catch
        {
            // A failed or cancelled copy removes the placeholder so no partial or empty file stays
            // in the day folder; the original exception is then rethrown.
            try
            {
                if (File.Exists(outPath)) File.Delete(outPath);
            }
            catch
            {
                // Best-effort cleanup of a partially copied sequential daily photo.
            }
            throw;
        }
    }

    /// <summary>
    /// Creates one draft listing from a mobile submission. Photo files are written before the
    /// transaction opens, so no database work waits on uploads. Any failure afterwards undoes both
    /// the rows (rollback) and the files (outer catch). Returns the new listing id, the cased
    /// title, the photo count and the category actually stored.
    /// </summary>
    public async Task<CreateWipResult> CreateWipAsync(
        int userId,
        int accountId,
        string title,
        string description,
        decimal price,
        string? ebayCategoryId,
        string? ebayCategoryName,
        string? categoryHint,
        string? conditionSuggestion,
        string? conditionNotes,
        string? itemSpecificsJson,
        IReadOnlyList<IFormFile> photos,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new InvalidOperationException("Title is required.");

        if (photos.Count == 0)
            throw new InvalidOperationException("At least one photo is required.");

        // Casing is applied before category matching, so the same title text feeds both the score
        // and the stored row.
        var finalTitle = ApplyDesktopTitleCasing(title, userId, accountId);

        // Photos beyond the first 12 are ignored without error, and only the kept ones count
        // toward the 60 MB (62,914,560 bytes) combined limit.
        var selectedPhotos = photos.Take(12).ToList();
        var combinedSelectedPhotoBytes = selectedPhotos.Sum(p => p.Length);

        const long maxCombinedMobilePhotoBytes = 60L * 1024 * 1024;
        if (combinedSelectedPhotoBytes > maxCombinedMobilePhotoBytes)
            throw new InvalidOperationException("The mobile upload is larger than 60 MB. Use fewer or smaller photos.");

        var uploadRoot = ResolveUploadRoot(_uploadRoot);
        var dayFolder = Path.Combine(uploadRoot, DateTime.Now.ToString("M-d-yyyy", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dayFolder);

        var savedPaths = new List<string>();
        try
        {
            // Reserved inside the try so that any later failure also deletes these placeholders.
            // The paths are recorded before copying, so the outer catch knows every file to
            // remove.
            savedPaths.AddRange(ReserveDailyPhotoPaths(dayFolder, selectedPhotos.Count));

            for (var i = 0; i < selectedPhotos.Count; i++)
            {
                var photo = selectedPhotos[i];
                var outPath = savedPaths[i];

                // Each stream is disposed at the end of its loop pass, before the next photo
                // opens.
                await using var target = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await photo.CopyToAsync(target, cancellationToken);
            }

            using var conn = OpenConnection();
            await conn.OpenAsync(cancellationToken);
            // All checks and inserts share this transaction, so the listing and its picture rows
            // are committed together or not at all.
            await using var tx = await conn.BeginTransactionAsync(cancellationToken);

            try
            {
                const string accountSql = @"
SELECT COUNT(1)
FROM dbo.EbayAccounts
WHERE AccountID = @accountId AND UserID = @userId AND IsActive = 1;";

                // Zero means the account is inactive, belongs to another user or does not exist.
                // The throw then rolls back the transaction and deletes the photos.
                var accountOk = await conn.ExecuteScalarAsync<int>(new CommandDefinition(accountSql, new
                {
                    accountId,
                    userId
                }, transaction: tx, cancellationToken: cancellationToken));

                if (accountOk == 0)
                    throw new InvalidOperationException("The selected Calrator/eBay account is no longer active.");

                var category = await ResolveCanonicalCategoryAsync(conn, tx, userId, ebayCategoryId, categoryHint, finalTitle, itemSpecificsJson, cancellationToken);
                // A resolved category wins. Otherwise the client's trimmed id and name are stored
                // as sent, and blank values become NULL. For example, an id "12345" that has no
                // category row and a hint that matches nothing are stored as "12345".
                var finalCategoryId = category?.CategoryId ?? (string.IsNullOrWhiteSpace(ebayCategoryId) ? null : ebayCategoryId.Trim());
                var finalCategoryName = category?.CategoryName ?? (string.IsNullOrWhiteSpace(ebayCategoryName) ? null : ebayCategoryName.Trim());

                var defaults = await ResolveDesktopDefaultsAsync(conn, tx, userId, accountId, cancellationToken);
                // Condition and specifics are resolved against the final category, which may
                // differ from the one the client sent.
                var condition = await ResolveConditionAsync(conn, tx, finalCategoryId, conditionSuggestion, cancellationToken);
                var normalizedSpecifics = await NormalizeSpecificsJsonAsync(conn, tx, finalCategoryId, itemSpecificsJson, cancellationToken);

                const string listingSql = @"
INSERT INTO dbo.Listing (
    UserID, AccountID, EbayItemId, Title, Description,
    Price, Quantity, QuantityToList,
    EbayCategoryId, EbayCategoryName,
    ShippingPolicyId, ShippingPolicyName,
    PaymentPolicyId, PaymentPolicyName,
    ReturnPolicyId, ReturnPolicyName,
    ConditionID, ConditionName, ConditionDescription,
    ItemSpecificsJson,
    ItemLocation, ItemLocationCity, ItemLocationState, ItemLocationId, Country, PostalCode,
    WeightLbs, WeightOz,
    ListingType, ListingDuration, Currency,
    BestOfferEnabled,
    Status, IsArchived, IsSynced, ApiOrigin,
    CreatedAt, UpdatedAt
) VALUES (
    @UserId, @AccountId, NULL, @Title, @Description,
    @Price, 1, 1,
    @EbayCategoryId, @EbayCategoryName,
    @ShippingPolicyId, @ShippingPolicyName,
    @PaymentPolicyId, @PaymentPolicyName,
    @ReturnPolicyId, @ReturnPolicyName,
    @ConditionId, @ConditionName, @ConditionDescription,
    @ItemSpecificsJson,
    @ItemLocation, @ItemLocationCity, @ItemLocationState, @ItemLocationId, @Country, @PostalCode,
    @WeightLbs, @WeightOz,
    'FixedPriceItem', 'GTC', 'USD',
    1,
    NULL, 0, 0, 'CalratorMobile',
    GETDATE(), GETDATE()
);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

                // SCOPE_IDENTITY in the same batch returns the new listing's identity. The stored
                // title is cut to its first 80 characters, and quantity, listing type, duration,
                // currency and best offer are fixed in the SQL.
                var listingId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(listingSql, new
                {
                    UserId = userId,
                    AccountId = accountId,
                    Title = finalTitle.Length <= 80 ? finalTitle : finalTitle[..80],
                    Description = PlainTextToHtml(description),
                    Price = price,
                    EbayCategoryId = finalCategoryId,
                    EbayCategoryName = finalCategoryName,
                    ShippingPolicyId = defaults.ShippingPolicyId,
                    ShippingPolicyName = defaults.ShippingPolicyName,
                    PaymentPolicyId = defaults.PaymentPolicyId,
                    PaymentPolicyName = defaults.PaymentPolicyName,
                    ReturnPolicyId = defaults.ReturnPolicyId,
                    ReturnPolicyName = defaults.ReturnPolicyName,
                    ConditionId = condition?.ConditionId,
                    ConditionName = condition?.ConditionName,
                    ConditionDescription = BuildConditionDescription(conditionNotes),
                    ItemLocation = defaults.ItemLocation,
                    ItemLocationCity = defaults.ItemLocationCity,
                    ItemLocationState = defaults.ItemLocationState,
                    ItemLocationId = defaults.ItemLocationId,
                    Country = defaults.Country,
                    PostalCode = defaults.PostalCode,
                    WeightLbs = defaults.WeightLbs,
                    WeightOz = defaults.WeightOz,
                    ItemSpecificsJson = normalizedSpecifics
                }, transaction: tx, cancellationToken: cancellationToken));

                // SortOrder is the zero-based position in the upload, so the first photo sent
                // becomes picture 0.
                for (var i = 0; i < savedPaths.Count; i++)
                {
                    const string picSql = @"
INSERT INTO dbo.Pictures (ListingID, LocalPath, EbayUrl, SortOrder, DateAdded)
VALUES (@ListingId, @LocalPath, NULL, @SortOrder, GETDATE());";

                    await conn.ExecuteAsync(new CommandDefinition(picSql, new
                    {
                        ListingId = listingId,
                        LocalPath = savedPaths[i],
                        SortOrder = i
                    }, transaction: tx, cancellationToken: cancellationToken));
                }

                await tx.CommitAsync(cancellationToken);

                return new CreateWipResult
                {
                    ListingId = listingId,
                    Title = finalTitle,
                    PhotoCount = savedPaths.Count,
                    EbayCategoryId = finalCategoryId,
                    EbayCategoryName = finalCategoryName
                };
            }
            catch
            {
                // The rollback runs explicitly before rethrowing, so the outer catch runs with no
                // open work left in the database.
                await tx.RollbackAsync(cancellationToken);
                throw;
            }
        }
        catch
        {
            // Deletes every reserved path, including placeholders that were never written. A
            // failed delete is ignored so that the remaining deletes still run.
            foreach (var path in savedPaths)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch
                {
                    // Best-effort cleanup of already-copied photos.
                }
            }

            try
            {
                // The day folder is removed only if it is now empty, so photos from other uploads
                // on the same day are never touched.
                if (Directory.Exists(dayFolder) && !Directory.EnumerateFileSystemEntries(dayFolder).Any())
                    Directory.Delete(dayFolder);
            }
            catch
            {
                // Keep the original failure visible.
            }

            throw;
        }
    }

    /// <summary>
    /// Finds the highest .jpg name in the folder that parses as an integer and creates count empty
    /// files numbered after it. For example, 1.jpg, 2.jpg, 7.jpg and cover.jpg give a maximum of 7,
    /// so a request for 3 returns 8.jpg, 9.jpg and 10.jpg. A count of zero or less returns an empty
    /// list without touching the folder.
    /// </summary>
    private static IReadOnlyList<string> ReserveDailyPhotoPaths(string dayFolder, int count)
    {
        var paths = new List<string>();
        if (count <= 0)
            return paths;

        lock (DailyPhotoNumberLock)
        {
            // Creating the folder inside the lock means the method does not rely on the caller
            // having created it.
            Directory.CreateDirectory(dayFolder);

            var maxNumber = 0;
            foreach (var existingFile in Directory.EnumerateFiles(dayFolder, "*.jpg"))
            {
                var fileName = Path.GetFileNameWithoutExtension(existingFile);
                if (int.TryParse(fileName, NumberStyles.Integer, CultureInfo.InvariantCulture, out var existingNumber)
                    && existingNumber > maxNumber)
                {
                    maxNumber = existingNumber;
                }
            }

            for (var offset = 1; offset <= count; offset++)
            {
                var outPath = Path.Combine(
                    dayFolder,
                    (maxNumber + offset).ToString(CultureInfo.InvariantCulture) + ".jpg");

                // CreateNew fails instead of overwriting if a name is already taken. Because the
                // file exists before the lock is released, the next caller's scan sees it and
                // picks higher numbers.
                using (File.Open(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Reserve the file name before returning it to the async upload code.
                }

                paths.Add(outPath);
            }
        }

        return paths;
    }

    /// <summary>
    /// A client-supplied id is accepted only if it exists for this user or in the shared user 0
    /// set, preferring the user's own row; such a hit returns a Score of 999 with the bare name as
    /// its path. Otherwise the category is chosen by text from the hint, the title and the
    /// submitted specifics.
    /// </summary>
    private static async Task<EbayCategoryMatch?> ResolveCanonicalCategoryAsync(
        SqlConnection conn,
        System.Data.IDbTransaction tx,
        int userId,
        string? ebayCategoryId,
        string? categoryHint,
        string title,
        string? itemSpecificsJson,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(ebayCategoryId))
        {
            const string ownedSql = @"
SELECT TOP (1) CategoryId, CategoryName, ParentId, IsLeaf
FROM dbo.EbayCategories
WHERE CategoryId = @categoryId AND (UserID = @userId OR UserID = 0)
ORDER BY CASE WHEN UserID = @userId THEN 0 ELSE 1 END;";

            var exact = await conn.QueryFirstOrDefaultAsync<EbayCategoryRow>(new CommandDefinition(ownedSql, new
            {
                categoryId = ebayCategoryId.Trim(),
                userId
            }, transaction: tx, cancellationToken: cancellationToken));

            if (exact is not null)
            {
                return new EbayCategoryMatch
                {
                    CategoryId = exact.CategoryId,
                    CategoryName = exact.CategoryName,
                    FullPath = exact.CategoryName,
                    Score = 999
                };
            }
        }

        // Empty or invalid specifics JSON gives an empty list, so matching then runs on the hint
        // and title alone.
        var specifics = ParseSpecificsJson(itemSpecificsJson)
            .Select(kvp => new SmartListSpecific { Name = kvp.Key, Value = kvp.Value })
            .ToList();

        return await FindBestEbayCategoryAsync(conn, tx, userId, categoryHint, title, null, null, null, specifics, cancellationToken);
    }

    /// <summary>
    /// Loads every category visible to the user (their own plus user 0), builds ancestor paths and
    /// scores each leaf path against the joined text fields, adding specifics at a quarter weight.
    /// For example, the query "baseball cards" against the path "Sports Trading Cards › Baseball
    /// Cards" gets 100 for the phrase plus 12 for each of its two tokens, 124 in all. One exact
    /// specifics token adds only 3 (12 × 0.25).
    /// </summary>
    private static async Task<EbayCategoryMatch?> FindBestEbayCategoryAsync(
        SqlConnection conn,
        System.Data.IDbTransaction? transaction,
        int userId,
        string? categoryHint,
        string? title,
        string? item,
        string? publication,
        string? subject,
        IEnumerable<SmartListSpecific>? specifics,
        CancellationToken cancellationToken)
    {
        const string sql = @"
SELECT CategoryId, CategoryName, ParentId, IsLeaf
FROM dbo.EbayCategories
WHERE UserID = @userId OR UserID = 0;";

        var rows = (await conn.QueryAsync<EbayCategoryRow>(new CommandDefinition(sql, new
        {
            userId
        }, transaction: transaction, cancellationToken: cancellationToken))).ToList();

        if (rows.Count == 0) return null;

        var paths = BuildCategoryPaths(rows);
        // Blank fields are dropped so they add no extra spaces or empty tokens.
        var queryText = string.Join(" ", new[]
        {
            categoryHint,
            title,
            item,
            publication,
            subject
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        var specificsText = specifics == null
            ? ""
            : string.Join(" ", specifics.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Value)).Select(s => s.Name + " " + s.Value));

        EbayCategoryMatch? best = null;

        // eBay listing categories must be leaf categories. Paths are still built for display,
        // but only IsLeaf=true rows are eligible to be selected.
        foreach (var row in rows.Where(c => c.IsLeaf))
        {
            // A leaf that has no built path, such as one with a blank id, is scored by its bare
            // name.
            var path = paths.TryGetValue(row.CategoryId, out var p) ? p : row.CategoryName;
            var score = ScoreText(queryText, path) + (ScoreText(specificsText, path) * 0.25);

            // A score of zero or less never becomes the best, so when no leaf shares any text the
            // method returns null.
            if (score <= 0) continue;

            // Scores within 0.001 of each other count as a tie, and the shorter path string wins.
            if (best is null ||
                score > best.Score ||
                (Math.Abs(score - best.Score) < 0.001 && path.Length < best.FullPath.Length))
            {
                best = new EbayCategoryMatch
                {
                    CategoryId = row.CategoryId,
                    CategoryName = row.CategoryName,
                    FullPath = path,
                    Score = score
                };
            }
        }

        // One query token that matches only after singularizing reaches the cut-off of 8, while a
        // single specifics token (3) falls short.
        return best is not null && best.Score >= 8 ? best : null;
    }

    /// <summary>
    /// Maps each id to its names from root to leaf joined by " › ", following ParentId through a
    /// case-insensitive id lookup. For example, A with parent B and B with parent C gives "C › B ›
    /// A" for A. The walk stops at a blank or unknown parent, and the seen set stops a parent cycle
    /// instead of looping forever.
    /// </summary>
    private static Dictionary<string, string> BuildCategoryPaths(IEnumerable<EbayCategoryRow> categories)
    {
        var all = categories.ToList();
        // When an id appears twice, as a user row and a user 0 row, parent lookups use whichever
        // row came first.
        var byId = all
            .Where(c => !string.IsNullOrWhiteSpace(c.CategoryId))
            .GroupBy(c => c.CategoryId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in all)
        {
            if (string.IsNullOrWhiteSpace(row.CategoryId)) continue;

            var parts = new List<string>();
            EbayCategoryRow? current = row;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (current is not null &&
                   !string.IsNullOrWhiteSpace(current.CategoryId) &&
                   seen.Add(current.CategoryId))
            {
                if (!string.IsNullOrWhiteSpace(current.CategoryName))
                    parts.Insert(0, current.CategoryName.Trim());

                if (!string.IsNullOrWhiteSpace(current.ParentId) && byId.TryGetValue(current.ParentId, out var parent))
                    current = parent;
                else
                    current = null;
            }

            // A later row with the same id overwrites the path stored for the earlier one.
            result[row.CategoryId] = string.Join(" › ", parts);
        }

        return result;
    }

    /// <summary>
    /// Maps a free-text condition to one of the category's allowed conditions in stages: exact
    /// normalized name, then a coarse bucket, then a generic used row for pre-owned grades, then
    /// the best fuzzy score of at least 24. For example, "Pre-Owned - Excellent" normalizes to "pre
    /// owned excellent", has no exact match and falls into the "very good" bucket. It then returns
    /// a Very Good row if one exists, or else a Used or Pre-owned row. A non-numeric category or a
    /// blank suggestion returns null.
    /// </summary>
    private static async Task<MobileConditionRow?> ResolveConditionAsync(
        SqlConnection conn,
        System.Data.IDbTransaction tx,
        string? ebayCategoryId,
        string? suggestion,
        CancellationToken cancellationToken)
    {
        if (!long.TryParse(ebayCategoryId, out var categoryId) || string.IsNullOrWhiteSpace(suggestion))
            return null;

        const string sql = @"
SELECT ConditionId, ConditionName
FROM dbo.CategoryConditions
WHERE CategoryId = @categoryId;";

        var rows = (await conn.QueryAsync<MobileConditionRow>(new CommandDefinition(sql, new
        {
            categoryId
        }, transaction: tx, cancellationToken: cancellationToken))).ToList();

        if (rows.Count == 0) return null;

        var wanted = Normalize(suggestion);
        if (wanted.Length == 0) return null;

        var exact = rows.FirstOrDefault(c => Normalize(c.ConditionName) == wanted);
        if (exact is not null) return exact;

        string? bucket;
        // Order matters: "like new" is tested before "new" and "very good" before "good", because
        // the shorter phrases are substrings of the longer ones. Text that fits no bucket keeps
        // its own normalized value as the bucket.
        if (wanted.Contains("like new") || wanted.Contains("near mint") || wanted == "mint") bucket = "like new";
        else if (wanted.Contains("brand new") || wanted == "new" || wanted.Contains("new with")) bucket = "new";
        else if (wanted.Contains("very good") || wanted.Contains("excellent")) bucket = "very good";
        else if (wanted.Contains("acceptable") || wanted.Contains("fair") || wanted.Contains("poor")) bucket = "acceptable";
        else if (wanted.Contains("good")) bucket = "good";
        else if (wanted.Contains("used") || wanted.Contains("pre owned") || wanted.Contains("preowned")) bucket = "used";
        else bucket = wanted;

        var bucketExact = rows.FirstOrDefault(c => Normalize(c.ConditionName) == bucket);
        if (bucketExact is not null) return bucketExact;

        // Pre-owned grades fall back to a generic "Used" condition when the category has no exact match.
        if (bucket is "like new" or "very good" or "good" or "acceptable" or "used")
        {
            var usedLike = rows.FirstOrDefault(c => Normalize(c.ConditionName) == "used" || Normalize(c.ConditionName).Contains("pre owned"));
            if (usedLike is not null) return usedLike;
        }

        // Reaching 24 takes, for example, one shared token counted in both directions (12 + 12);
        // containing the whole phrase gives 100 on its own.
        var best = rows
            .Select(c => new
            {
                Row = c,
                Score = ScoreText(bucket, c.ConditionName) + ScoreText(c.ConditionName, bucket)
            })
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();

        return best is not null && best.Score >= 24 ? best.Row : null;
    }

    /// <summary>
    /// Picks the business policies, item location and weight for the listing. Session context
    /// values come first, and the per-account desktop text file fills only ids that are still
    /// unset. ChooseTypedPolicy and the single-location rule fill in the rest. Weights come only
    /// from the session context.
    /// </summary>
    private async Task<MobileResolvedDefaults> ResolveDesktopDefaultsAsync(
        SqlConnection conn,
        System.Data.IDbTransaction tx,
        int userId,
        int accountId,
        CancellationToken cancellationToken)
    {
        const string sql = @"
SELECT PolicyID AS PolicyId, PolicyType, Name
FROM dbo.BusinessPolicies
WHERE UserID = @userId AND AccountID = @accountId;";

        var policies = (await conn.QueryAsync<MobilePolicyRow>(new CommandDefinition(sql, new
        {
            userId,
            accountId
        }, transaction: tx, cancellationToken: cancellationToken))).ToList();

        // First try the current account-specific session choice. If that file is unavailable,
        // fall back to the desktop per-account defaults, then to a single saved policy only
        // when that exact type has only one choice.
        long? requestedShipping = null;
        long? requestedPayment = null;
        long? requestedReturn = null;
        int? requestedLocation = null;
        int? requestedWeightLbs = null;
        int? requestedWeightOz = null;

        var sessionContext = GetSessionContext(userId, accountId);
        if (sessionContext is not null)
        {
            requestedShipping = sessionContext.ShippingPolicyId;
            requestedPayment = sessionContext.PaymentPolicyId;
            requestedReturn = sessionContext.ReturnPolicyId;
            requestedLocation = sessionContext.ItemLocationId;
            requestedWeightLbs = sessionContext.WeightLbs;
            requestedWeightOz = sessionContext.WeightOz;
        }

        try
        {
            var defaultsFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calrator",
                "QuickListDefaults",
                $"user-{userId}-account-{accountId}.txt");

            // Positions in the file are fixed: indexes 0, 1 and 2 hold the shipping, payment and
            // return policy ids and index 6 holds the location id. Other entries are not read
            // here, and unparsable entries are skipped.
            if (File.Exists(defaultsFile))
            {
                var lines = File.ReadAllLines(defaultsFile);
                if (!requestedShipping.HasValue && lines.Length > 0 && long.TryParse(lines[0], out var s)) requestedShipping = s;
                if (!requestedPayment.HasValue && lines.Length > 1 && long.TryParse(lines[1], out var p)) requestedPayment = p;
                if (!requestedReturn.HasValue && lines.Length > 2 && long.TryParse(lines[2], out var r)) requestedReturn = r;
                if (!requestedLocation.HasValue && lines.Length > 6 && int.TryParse(lines[6], out var l)) requestedLocation = l;
            }
        }
        catch
        {
            // Desktop defaults are optional for the Web API. Listing creation still succeeds
            // without policy/location defaults when a desktop default file is unavailable.
        }

        var shipping = ChooseTypedPolicy(policies, "Shipping", requestedShipping);
        var payment = ChooseTypedPolicy(policies, "Payment", requestedPayment);
        var returns = ChooseTypedPolicy(policies, "Return", requestedReturn);

        const string locationSql = @"
SELECT LocationID AS LocationId, LocationName, City, State, PostalCode, Country
FROM dbo.ItemLocations
WHERE UserID = @userId AND (AccountID = @accountId OR AccountID IS NULL);";

        var locations = (await conn.QueryAsync<MobileLocationRow>(new CommandDefinition(locationSql, new
        {
            userId,
            accountId
        }, transaction: tx, cancellationToken: cancellationToken))).ToList();

        // A requested location is dropped unless it is among this user's rows for the account or
        // the rows with no account. After that, if exactly one location is available, it becomes
        // the default.
        var location = requestedLocation.HasValue
            ? locations.FirstOrDefault(l => l.LocationId == requestedLocation.Value)
            : null;

        if (location is null && locations.Count == 1)
            location = locations[0];

        return new MobileResolvedDefaults
        {
            ShippingPolicyId = shipping.PolicyId,
            ShippingPolicyName = shipping.PolicyName,
            PaymentPolicyId = payment.PolicyId,
            PaymentPolicyName = payment.PolicyName,
            ReturnPolicyId = returns.PolicyId,
            ReturnPolicyName = returns.PolicyName,
            ItemLocationId = location?.LocationId,
            WeightLbs = requestedWeightLbs,
            WeightOz = requestedWeightOz,
            ItemLocation = location?.LocationName,
            ItemLocationCity = location?.City,
            ItemLocationState = location?.State,
            Country = location?.Country,
            PostalCode = location?.PostalCode
        };
    }

    /// <summary>
    /// Returns the requested policy when it exists with the given type. Otherwise it returns the
    /// only policy of that type if there is exactly one, and nulls if not. For example, two
    /// Shipping policies and a requested id matching neither give (null, null); a single Shipping
    /// policy is used even when a different id was requested.
    /// </summary>
    private static (long? PolicyId, string? PolicyName) ChooseTypedPolicy(
        List<MobilePolicyRow> policies,
        string type,
        long? requested)
    {
        var typed = policies
            .Where(p => string.Equals(p.PolicyType, type, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var match = requested.HasValue
            ? typed.FirstOrDefault(p => p.PolicyId == requested.Value)
            : null;

        if (match is not null)
            return (match.PolicyId, match.Name);

        if (typed.Count != 1)
            return (null, null);

        return (typed[0].PolicyId, typed[0].Name);
    }

    /// <summary>
    /// Builds the JSON for the listing row. It returns null when nothing usable was submitted, and
    /// the cleaned raw pairs when there is no numeric category or the category has no definitions.
    /// Otherwise it keeps only the pairs that map to a definition, or returns null if none do.
    /// </summary>
    private static async Task<string?> NormalizeSpecificsJsonAsync(
        SqlConnection conn,
        System.Data.IDbTransaction tx,
        string? ebayCategoryId,
        string? itemSpecificsJson,
        CancellationToken cancellationToken)
    {
        var raw = ParseSpecificsJson(itemSpecificsJson);
        if (raw.Count == 0) return null;

        if (!long.TryParse(ebayCategoryId, out var categoryId))
            return JsonSerializer.Serialize(raw);

        var definitions = await LoadSpecificDefinitionsAsync(conn, tx, categoryId, cancellationToken);
        if (definitions.Count == 0)
            return JsonSerializer.Serialize(raw);

        var normalized = NormalizeSpecifics(raw.Select(kvp => new SmartListSpecific { Name = kvp.Key, Value = kvp.Value }), definitions);
        return normalized.Count == 0 ? null : JsonSerializer.Serialize(normalized);
    }

    /// <summary>
    /// Loads a category's specific definitions, required ones first and then by name, and attaches
    /// each one's recommended values in SortOrder. Values are fetched only when at least one
    /// definition exists. A definition with no values gets an empty list, and
    /// CanonicalizeSpecificValue then accepts any value for it.
    /// </summary>
    private static async Task<List<MobileSpecificDefinition>> LoadSpecificDefinitionsAsync(
        SqlConnection conn,
        System.Data.IDbTransaction? tx,
        long categoryId,
        CancellationToken cancellationToken)
    {
        const string definitionSql = @"
SELECT CategoryId, Name, Required, IsFreeText, MinValues, MaxValues
FROM dbo.CategoryItemSpecifics
WHERE CategoryId = @categoryId
ORDER BY Required DESC, Name;";

        var rows = (await conn.QueryAsync<MobileSpecificDefinitionRow>(new CommandDefinition(definitionSql, new
        {
            categoryId
        }, transaction: tx, cancellationToken: cancellationToken))).ToList();

        if (rows.Count == 0) return new List<MobileSpecificDefinition>();

        const string valueSql = @"
SELECT CategoryId, SpecificName, Value, SortOrder
FROM dbo.CategorySpecificValues
WHERE CategoryId = @categoryId
ORDER BY SpecificName, SortOrder;";

        var values = (await conn.QueryAsync<MobileSpecificValueRow>(new CommandDefinition(valueSql, new
        {
            categoryId
        }, transaction: tx, cancellationToken: cancellationToken))).ToList();

        // Grouped ignoring case, so a value row still matches its definition when the two names
        // differ only in casing.
        var valuesByName = values
            .GroupBy(v => v.SpecificName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(v => v.SortOrder).Select(v => v.Value).ToList(),
                StringComparer.OrdinalIgnoreCase);

        return rows.Select(r => new MobileSpecificDefinition
        {
            CategoryId = r.CategoryId,
            Name = r.Name,
            Required = r.Required,
            IsFreeText = r.IsFreeText,
            MinValues = r.MinValues,
            MaxValues = r.MaxValues,
            RecommendedValues = valuesByName.TryGetValue(r.Name, out var vals) ? vals : new List<string>()
        }).ToList();
    }

    /// <summary>
    /// Keys the result by the definition's own name. Pairs with a blank part, no matching
    /// definition or no acceptable value are dropped, and when two incoming names map to the same
    /// definition the first one wins.
    /// </summary>
    private static Dictionary<string, string> NormalizeSpecifics(
        IEnumerable<SmartListSpecific> aiSpecifics,
        IReadOnlyList<MobileSpecificDefinition> definitions)
    {
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var incoming in aiSpecifics ?? Array.Empty<SmartListSpecific>())
        {
            if (string.IsNullOrWhiteSpace(incoming?.Name) || string.IsNullOrWhiteSpace(incoming.Value))
                continue;

            var best = FindBestSpecificDefinition(incoming.Name, definitions);
            if (best is null) continue;

            var value = CanonicalizeSpecificValue(incoming.Value.Trim(), best);
            if (string.IsNullOrWhiteSpace(value)) continue;

            if (!normalized.ContainsKey(best.Name))
                normalized[best.Name] = value;
        }

        return normalized;
    }

    /// <summary>
    /// Tries an exact normalized name first, then the highest two-way score if it is at least 16.
    /// For example, "Cards" against "Card Type" scores 8 in each direction through singularizing,
    /// 16 in all, so it is accepted. A name that shares no tokens scores 0 and is dropped.
    /// </summary>
    private static MobileSpecificDefinition? FindBestSpecificDefinition(
        string aiName,
        IReadOnlyList<MobileSpecificDefinition> definitions)
    {
        var normalized = Normalize(aiName);
        var exact = definitions.FirstOrDefault(d => Normalize(d.Name) == normalized);
        if (exact is not null) return exact;

        var best = definitions
            .Select(d => new
            {
                Definition = d,
                Score = ScoreText(aiName, d.Name) + ScoreText(d.Name, aiName)
            })
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();

        return best is not null && best.Score >= 16 ? best.Definition : null;
    }

    /// <summary>
    /// Prefers the recommended value's own spelling: first case-insensitive equality, then equality
    /// after Normalize, so "t-shirt" becomes "T Shirt". Otherwise a free-text definition keeps the
    /// submitted value, and any other definition takes the closest recommended value scoring at
    /// least 24, or yields null.
    /// </summary>
    private static string? CanonicalizeSpecificValue(string value, MobileSpecificDefinition def)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (def.RecommendedValues.Count == 0) return value;

        var exact = def.RecommendedValues.FirstOrDefault(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;

        var normalizedValue = Normalize(value);
        var normalizedExact = def.RecommendedValues.FirstOrDefault(v => Normalize(v) == normalizedValue);
        if (normalizedExact is not null) return normalizedExact;

        if (def.IsFreeText) return value;

        var best = def.RecommendedValues
            .Select(v => new
            {
                Value = v,
                Score = ScoreText(value, v) + ScoreText(v, value)
            })
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();

        return best is not null && best.Score >= 24 ? best.Value : null;
    }

    /// <summary>
    /// Builds the JSON object stored with a listing from name/value pairs. Blank pairs are skipped,
    /// names are trimmed, and when names are equal ignoring case the first value wins. Null input
    /// gives "{}".
    /// </summary>
    public static string ItemSpecificsToJson(IEnumerable<SmartListSpecific> specifics)
    {
        var dictionary = (specifics ?? Array.Empty<SmartListSpecific>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Name) && !string.IsNullOrWhiteSpace(x.Value))
            .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value.Trim(), StringComparer.OrdinalIgnoreCase);

        return JsonSerializer.Serialize(dictionary);
    }

    /// <summary>
    /// Reads the same flat object shape that ItemSpecificsToJson writes. Bad JSON, a non-object or
    /// any non-string value makes the whole input parse as empty rather than failing the request.
    /// </summary>
    private static Dictionary<string, string> ParseSpecificsJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (parsed is null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return parsed
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
                .GroupBy(kvp => kvp.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value.Trim(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The score is one-sided: the 100 phrase credit needs the candidate to contain the query, and
    /// token credit counts only query tokens, 12 for an exact match or 8 for a match after
    /// Singularize. For example, ScoreText("rare coins", "Coin") gives 8, earned by "coins", since
    /// neither "rare" nor the whole phrase matches.
    /// </summary>
    private static double ScoreText(string query, string candidate)
    {
        if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(candidate))
            return 0;

        var q = Normalize(query);
        var c = Normalize(candidate);
        if (q.Length == 0 || c.Length == 0) return 0;

        double score = 0;

        // This is a substring test, so "card" inside "cards" also earns the 100.
        if (c.Contains(q, StringComparison.OrdinalIgnoreCase))
            score += 100;

        var qTokens = Tokenize(q).ToList();
        var cTokens = new HashSet<string>(Tokenize(c), StringComparer.OrdinalIgnoreCase);

        foreach (var token in qTokens)
        {
            if (cTokens.Contains(token))
            {
                score += 12;
                continue;
            }

            var singular = Singularize(token);
            if (cTokens.Any(ct => Singularize(ct) == singular))
                score += 8;
        }

        return score;
    }

    /// <summary>
    /// Lowercases the text and turns every run of characters outside a-z and 0-9 into one space, so
    /// "Pre-Owned: Good" becomes "pre owned good". Accented letters become spaces as well.
    /// </summary>
    private static string Normalize(string? value)
    {
        return Regex.Replace((value ?? "").ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
    }

    /// <summary>
    /// Drops one-character tokens and stop words, so "a 7 of hearts" yields only "hearts".
    /// </summary>
    private static IEnumerable<string> Tokenize(string value)
    {
        return Normalize(value)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 1 && !StopWords.Contains(t));
    }

    /// <summary>
    /// Simple suffix rule: "stories" becomes "story" and "cards" becomes "card", while tokens of
    /// three letters or fewer, such as "bus", stay as they are.
    /// </summary>
    private static string Singularize(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return "";
        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 4)
            return token[..^3] + "y";
        if (token.EndsWith("s", StringComparison.OrdinalIgnoreCase) && token.Length > 3)
            return token[..^1];
        return token;
    }

    /// <summary>
    /// Blank notes are stored as NULL, and longer notes are cut to their first 255 characters.
    /// </summary>
    private static string? BuildConditionDescription(string? notes)
    {
        var value = (notes ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Length <= 255 ? value : value[..255];
    }

    /// <summary>
    /// Each line becomes its own paragraph with HTML-encoded text and trailing spaces trimmed, and
    /// blank lines become empty paragraphs. For example, "Hi\n\nA &amp; B" gives
    /// "&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;&lt;br&gt;&lt;/p&gt;&lt;p&gt;A &amp;amp; B&lt;/p&gt;". Blank
    /// input gets a placeholder paragraph instead.
    /// </summary>
    private static string PlainTextToHtml(string? description)
    {
        // Keep the authored text intact, but give eBay safe HTML paragraphs.
        if (string.IsNullOrWhiteSpace(description))
            return "<p>Please review the photos and edit this description before submitting.</p>";

        // CRLF and lone CR are turned into LF first, so every line-break style splits the same
        // way.
        var normalized = description.Replace("\r\n", "\n").Replace("\r", "\n");
        var paragraphs = normalized.Split('\n');
        var html = new List<string>();

        foreach (var paragraph in paragraphs)
        {
            if (string.IsNullOrWhiteSpace(paragraph))
                html.Add("<p><br></p>");
            else
                html.Add("<p>" + System.Net.WebUtility.HtmlEncode(paragraph.TrimEnd()) + "</p>");
        }

        return string.Join(string.Empty, html);
    }
}
