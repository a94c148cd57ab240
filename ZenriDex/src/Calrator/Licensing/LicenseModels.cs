/*
 * Defines the data shapes for licensing: parsed entitlements, a check result with monthly usage
 * figures, and the record that LicenseStorage persists. Also holds a lock-guarded static with the
 * entitlements currently in force, which LicenseClient and LicenseGate set.
 */
using System;
using System.Collections.Generic;

namespace Calrator.Licensing
{
    public sealed class LicenseEntitlements
    {
        public CalratorPlan Plan { get; set; }
        public string PlanName { get; set; } = "Unknown";
        public int MaxDevices { get; set; }
        public int MaxEbayAccounts { get; set; }
        public int MaxListings { get; set; }
        public bool AdvancedSearch { get; set; }
        public bool BulkEdit { get; set; }
        public bool QuickList { get; set; }
        public bool PrioritySync { get; set; }
        /// <summary>
        /// Keys are compared case-insensitively, so "Bulk_Editor" finds "bulk_editor".
        /// </summary>
        public Dictionary<string, bool> Features { get; set; } =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public bool HasFeature(string name)
        {
            // Returns false for a blank name, a null dictionary, a missing key or a stored false.
            return !string.IsNullOrWhiteSpace(name)
                && Features != null
                && Features.TryGetValue(name, out var value)
                && value;
        }
    }

    public sealed class LicenseServerResponse
    {
        public bool Allowed { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string LicenseKey { get; set; }
        public string SubscriptionStatus { get; set; }
        public DateTime? SubscriptionCurrentPeriodEndUtc { get; set; }
        public LicenseEntitlements Entitlements { get; set; }
    }

    public sealed class LicenseRequest
    {
        public string LicenseKey { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// Usage limit and remaining default to int.MaxValue, so a result without usage data, including
    /// one made by Denied, reads as unlimited.
    /// </summary>
    public sealed class LicenseCheckResult
    {
        public bool Allowed { get; set; }
        public bool OfflineGrace { get; set; }
        public string Message { get; set; }
        public LicenseEntitlements Entitlements { get; set; }

        public int UsageUsed { get; set; }
        public int UsagePending { get; set; }
        public int UsageLimit { get; set; } = int.MaxValue;
        public int UsageRemaining { get; set; } = int.MaxValue;
        public string UsageReservationToken { get; set; }
        public DateTime? UsagePeriodEndUtc { get; set; }

        public static LicenseCheckResult Denied(string message)
        {
            return new LicenseCheckResult
            {
                Allowed = false,
                Message = message ?? "This Calrator license is not authorized."
            };
        }
    }

    /// <summary>
    /// The lock makes each read, and the paired update in Set, atomic. Set can run on thread-pool
    /// threads after the ConfigureAwait(false) awaits in LicenseClient.
    /// </summary>
    public static class CurrentLicense
    {
        private static readonly object _sync = new object();
        private static LicenseEntitlements _entitlements = new LicenseEntitlements();
        private static bool _offlineGrace;

        public static LicenseEntitlements Entitlements
        {
            get
            {
                lock (_sync)
                {
                    return _entitlements;
                }
            }
        }

        public static bool IsOfflineGrace
        {
            get
            {
                lock (_sync)
                {
                    return _offlineGrace;
                }
            }
        }

        public static void Set(LicenseEntitlements entitlements, bool offlineGrace)
        {
            lock (_sync)
            {
                // A null argument becomes an empty entitlement set: default plan, zero limits and
                // every feature false.
                _entitlements = entitlements ?? new LicenseEntitlements();
                _offlineGrace = offlineGrace;
            }
        }
    }

    /// <summary>
    /// LastSeenUtc is the clock high-water mark that ValidateAsync uses to detect a rollback.
    /// ApiBaseUrl ties offline grace to the service that last approved the key.
    /// </summary>
    internal sealed class LicenseCache
    {
        public string LicenseKey { get; set; }
        public string ApiBaseUrl { get; set; }
        public DateTime? LastSuccessfulValidationUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public LicenseEntitlements Entitlements { get; set; }
    }
}
