/*
 * Offers ready-made ways to build an EbayBulkImportService, a connection check to run before an
 * import, and a holder for import counters with a printable report. Each preset method chains
 * EbayImportServiceBuilder calls in the same order: connection first, then account, then tuning,
 * and finally Build. The validator takes a builder, reads its connection string and tries to open
 * a SQL Server connection with it. ImportMetrics has no logic of its own beyond working out
 * elapsed time and formatting its values into a boxed text summary.
 */
using System;
using System.Collections.Generic;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Pre-configured import strategies for common scenarios.
    /// </summary>
    public static class EbayImportPresets
    {
        /// <summary>
        /// Default: Balanced performance and reliability.
        /// Suitable for most use cases.
        /// </summary>
        public static EbayBulkImportService CreateDefault(
            string connectionString,
            int userId,
            int accountId)
        {
            // Uses the builder's medium-import tuning and adds no overrides, so every other
            // setting is left at the builder's own values.
            return EbayImportServiceBuilder.Create()
                .WithConnectionString(connectionString)
                .ForAccount(userId, accountId)
                .AsMediumImport()
                .Build();
        }

        /// <summary>
        /// Fast: Minimize throttle, maximize throughput.
        /// Higher risk of rate limiting but faster completion.
        /// </summary>
        public static EbayBulkImportService CreateFast(
            string connectionString,
            int userId,
            int accountId)
        {
            // The empty status handler throws away every status message.
            return EbayImportServiceBuilder.Create()
                .WithConnectionString(connectionString)
                .ForAccount(userId, accountId)
                .AsSmallImport()
                .OnStatusUpdate(msg => { }) // No UI updates in fast mode
                .Build();
        }

        /// <summary>
        /// Stable: Maximize reliability.
        /// Suitable for critical imports or large data sets.
        /// </summary>
        public static EbayBulkImportService CreateStable(
            string connectionString,
            int userId,
            int accountId)
        {
            // Raises the retry limit to 5 after the large-import tuning is applied, and discards
            // status messages as the fast preset does.
            return EbayImportServiceBuilder.Create()
                .WithConnectionString(connectionString)
                .ForAccount(userId, accountId)
                .AsLargeImport()
                .WithMaxRetries(5) // Extra retries for stability
                .OnStatusUpdate(msg => { })
                .Build();
        }

        /// <summary>
        /// For testing: Minimal throttle, assume local DB.
        /// </summary>
        public static EbayBulkImportService CreateForTesting(
            string database,
            int userId = 1,
            int accountId = 1)
        {
            // Takes a database name instead of a connection string and leaves user and account at
            // 1 unless given. The throttle is bounded to 100–500, and descriptions are fetched in
            // batches of 5.
            return EbayImportServiceBuilder.Create()
                .WithLocalTrustedConnection(database)
                .ForAccount(userId, accountId)
                .WithMinThrottle(100)
                .WithMaxThrottle(500)
                .WithDescriptionBatchSize(5)
                .Build();
        }
    }

    /// <summary>
    /// Validates import configuration before starting.
    /// </summary>
    public class ImportConfigValidator
    {
        /// <summary>
        /// IsValid looks only at Errors, so anything added to Warnings leaves it true.
        /// </summary>
        public class ValidationResult
        {
            public List<string> Warnings { get; set; } = new List<string>();
            public List<string> Errors { get; set; } = new List<string>();
            public bool IsValid => Errors.Count == 0;
            public bool IsConnectionValid { get; set; }
        }

        /// <summary>
        /// The builder is only read here; nothing on it is changed.
        /// </summary>
        public static ValidationResult Validate(
            EbayImportServiceBuilder builder)
        {
            var result = new ValidationResult();

            // Validate database connection
            try
            {
                var connectionString = builder.ConnectionString;
                // The using block closes the connection as soon as the open succeeds, so this
                // tests reachability only and holds no connection afterwards.
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    result.IsConnectionValid = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from a malformed string or an unreachable server, becomes a
                // warning and leaves IsConnectionValid false; nothing is added to Errors.
                result.Warnings.Add($"Database connection failed: {ex.Message}");
            }

            return result;
        }
    }

    /// <summary>
    /// Provides comprehensive metrics about import performance.
    /// </summary>
    public class ImportMetrics
    {
        public int TotalListingsImported { get; set; }
        public int TotalDescriptionsImported { get; set; }
        public int TotalPhotosImported { get; set; }
        public int TotalApiCalls { get; set; }
        public int TotalRetries { get; set; }
        public int CurrentThrottleMs { get; set; }
        public double CurrentApiQuotaUsage { get; set; }
        public DateTime ImportStartTime { get; set; }
        public DateTime? ImportEndTime { get; set; }
        /// <summary>
        /// While ImportEndTime is null the current UTC time is used, so ImportStartTime should be
        /// UTC. For example, a start at 10:00 UTC read at 10:30 UTC gives 30 minutes.
        /// </summary>
        public TimeSpan ElapsedTime => (ImportEndTime ?? DateTime.UtcNow) - ImportStartTime;

        /// <summary>
        /// Counts are right-aligned in six characters, so 42 shows as "    42". The quota is a
        /// fraction shown as a percentage, so 0.1234 becomes about 12.34 %. Elapsed minutes use one
        /// decimal place.
        /// </summary>
        public override string ToString() => $@"
╔════════════════════════════════════════╗
║       eBay Import Metrics Report       ║
╠════════════════════════════════════════╣
║ Listings Imported:    {TotalListingsImported,6}               ║
║ Descriptions Fetched: {TotalDescriptionsImported,6}               ║
║ Photos Imported:      {TotalPhotosImported,6}               ║
║ API Calls Made:       {TotalApiCalls,6}               ║
║ Retries Needed:       {TotalRetries,6}               ║
║ Current Throttle:     {CurrentThrottleMs,6} ms             ║
║ API Quota Used:       {CurrentApiQuotaUsage:P2}                  ║
║ Elapsed Time:         {ElapsedTime.TotalMinutes:F1} minutes             ║
╚════════════════════════════════════════╝";
    }
}
