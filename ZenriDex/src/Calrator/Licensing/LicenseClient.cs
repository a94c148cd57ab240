/*
 * Checks a license key against a remote licensing service over HTTPS, verifies that each response
 * is RSA-signed, and keeps a protected local cache so that a recently validated license can keep
 * working offline. ActivateAsync and ValidateAsync post the key through SendAsync, which turns the
 * signed payload into entitlements through ParseResponse. On success they write the cache through
 * LicenseStorage and publish the entitlements to CurrentLicense. The reserve, commit and release
 * methods reuse the validate endpoint with a usage action to hold, finalize or drop one unit of
 * the monthly listing allowance. LicenseGate runs validation at startup and then every 15 minutes,
 * using WPF dialogs to report the outcome.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Calrator.Licensing
{
    internal sealed class LicenseClient
    {
        /// <summary>
        /// RSA public key in .NET XML form that ParseResponse uses to check response signatures.
        /// Only a payload signed with the matching private key verifies.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>0BxKGCzeYittNGHZnCO1K94YZb4kXy3YQ7UudjzDLVszzR9emJDx0HVHA/uOD5tQVCPUwbI0eY+bgaOmDIg27Oegoov3FlM7dZi5qi/9zbtkH3ynT0IWm8MFDZdepTerAqBgr2ceyEyhc9iRKmP+/m6lvilsJicI1t/jH+TA4AmJsPWFUBNMQnTketM6cpAWOy6GAfMGHtZ1ogWHQ6FD79s/sodxtQyIGI+/ViEtR/HO85WvjusXAT4sUIKgk1Lm8Tb5eoyJ2KSSGF8TWbrt2g2UhYQXG09VKtEe8eCCcnf8630hNwee9YzQXabnQmka7TPvwVolGCCXstbfSBJOqQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// One client is shared by every LicenseClient instance. When the 8-second timeout expires,
        /// the request fails with TaskCanceledException, which IsConnectivityFailure treats as
        /// being offline.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        /// <summary>
        /// Sends the trimmed key. Only an allowed result rewrites the cache, and it also stamps
        /// LastSuccessfulValidationUtc, which starts a fresh offline grace window. A denial leaves
        /// the cache unchanged. Connectivity exceptions from SendAsync are not caught here and
        /// reach the caller.
        /// </summary>
        public async Task<LicenseCheckResult> ActivateAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return LicenseCheckResult.Denied("Enter your Calrator license key.");
            }

            var result = await SendAsync("/api/v1/license/activate", licenseKey.Trim())
                .ConfigureAwait(false);
            if (result.Allowed)
            {
                var cache = LicenseStorage.Load();
                // Stored upper-cased, the same way SendAsync normalizes the key it sends.
                cache.LicenseKey = licenseKey.Trim().ToUpperInvariant();
                // Recording which service approved the key lets ValidateAsync refuse offline grace
                // if the settings later point at a different server.
                cache.ApiBaseUrl = LicensingSettings.ApiBaseUrl;
                cache.LastSuccessfulValidationUtc = DateTime.UtcNow;
                cache.LastSeenUtc = DateTime.UtcNow;
                cache.Entitlements = result.Entitlements;
                LicenseStorage.Save(cache);
                CurrentLicense.Set(result.Entitlements, false);
            }

            return result;
        }

        /// <summary>
        /// Revalidates the cached key. A signed denial clears the cached approval. A connectivity
        /// failure falls back to cached entitlements only while the offline grace period lasts.
        /// </summary>
        public async Task<LicenseCheckResult> ValidateAsync()
        {
            var cache = LicenseStorage.Load();
            if (string.IsNullOrWhiteSpace(cache.LicenseKey))
            {
                return LicenseCheckResult.Denied("Calrator has not been activated on this computer.");
            }

            var now = DateTime.UtcNow;
            // LastSeenUtc is the latest time this code has observed. If the clock now reads more
            // than 5 minutes earlier than that, offline grace is refused. For example, with last
            // seen 10:00, a current time of 09:54 fails the check and 09:56 passes it.
            var clockLooksValid = cache.LastSeenUtc == null || now >= cache.LastSeenUtc.Value.AddMinutes(-5);
            // The mark only moves forward, so turning the clock back cannot lower it.
            if (cache.LastSeenUtc == null || now > cache.LastSeenUtc.Value)
            {
                cache.LastSeenUtc = now;
            }

            // Saved before the request so the updated mark survives even if the call below throws.
            LicenseStorage.Save(cache);

            try
            {
                var result = await SendAsync("/api/v1/license/validate", cache.LicenseKey)
                    .ConfigureAwait(false);

                // Any non-throwing denial also wipes the last success and the entitlements. This
                // includes a bad signature, a 4xx response or a non-HTTPS setting. After such a
                // denial, a later outage cannot fall back to offline grace.
                if (!result.Allowed)
                {
                    cache.LastSuccessfulValidationUtc = null;
                    cache.Entitlements = null;
                    LicenseStorage.Save(cache);
                    CurrentLicense.Set(null, false);
                    return result;
                }

                cache.ApiBaseUrl = LicensingSettings.ApiBaseUrl;
                cache.LastSuccessfulValidationUtc = DateTime.UtcNow;
                cache.LastSeenUtc = DateTime.UtcNow;
                cache.Entitlements = result.Entitlements;
                LicenseStorage.Save(cache);
                CurrentLicense.Set(result.Entitlements, false);
                return result;
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                // Only connectivity failures reach this block. Offline grace needs all four
                // conditions: the same service URL (compared case-insensitively), a plausible
                // clock, a recorded success, and cached entitlements.
                var sameService = string.Equals(
                    cache.ApiBaseUrl,
                    LicensingSettings.ApiBaseUrl,
                    StringComparison.OrdinalIgnoreCase);

                if (clockLooksValid
                    && sameService
                    && cache.LastSuccessfulValidationUtc != null
                    && cache.Entitlements != null)
                {
                    // Elapsed time is measured from the time captured before the request. It must
                    // lie between zero and the grace period. With the default of 12 hours, a
                    // success at 08:00 allows offline use until 20:00. A success stamped in the
                    // future gives a negative value and is refused.
                    var elapsed = now - cache.LastSuccessfulValidationUtc.Value;
                    if (elapsed >= TimeSpan.Zero
                        && elapsed <= LicensingSettings.OfflineGracePeriod)
                    {
                        // The cache is not refreshed here, so the grace window stays anchored to
                        // the last real success.
                        CurrentLicense.Set(cache.Entitlements, true);
                        return new LicenseCheckResult
                        {
                            Allowed = true,
                            OfflineGrace = true,
                            Entitlements = cache.Entitlements,
                            Message =
                                $"Calrator is offline. Temporary access is allowed for up to {LicensingSettings.OfflineGracePeriod.TotalHours:0} hours after the last successful license check."
                        };
                    }
                }

                return LicenseCheckResult.Denied(
                    $"Calrator could not verify this subscription and the {LicensingSettings.OfflineGracePeriod.TotalHours:0}-hour offline grace period has expired. Connect to the internet and try again.");
            }
        }

        /// <summary>
        /// When licensing is disabled, returns an unlimited allowance without any network call.
        /// Otherwise it asks the server to reserve one listing. No offline grace applies here,
        /// because a connectivity failure is a denial. The result is not written to the cache or to
        /// CurrentLicense.
        /// </summary>
        public async Task<LicenseCheckResult> ReserveNewListingAsync()
        {
            if (!LicensingSettings.Enabled)
                return new LicenseCheckResult { Allowed = true, UsageLimit = int.MaxValue, UsageRemaining = int.MaxValue };

            var cache = LicenseStorage.Load();
            if (string.IsNullOrWhiteSpace(cache.LicenseKey))
                return LicenseCheckResult.Denied("Calrator has not been activated on this computer.");

            try
            {
                return await SendAsync("/api/v1/license/validate", cache.LicenseKey,
                    "reserve", null, 1).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                return LicenseCheckResult.Denied("Calrator could not verify your monthly listing allowance. Check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Needs both a cached key and the reservation token that the caller passes in.
        /// ParseResponse reads such tokens into UsageReservationToken.
        /// </summary>
        public async Task<LicenseCheckResult> CommitListingReservationAsync(string reservationToken)
        {
            if (!LicensingSettings.Enabled)
                return new LicenseCheckResult { Allowed = true };

            var cache = LicenseStorage.Load();
            if (string.IsNullOrWhiteSpace(cache.LicenseKey) || string.IsNullOrWhiteSpace(reservationToken))
                return LicenseCheckResult.Denied("The listing allowance reservation is missing.");

            try
            {
                return await SendAsync("/api/v1/license/validate", cache.LicenseKey,
                    "commit", reservationToken, 1).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                return LicenseCheckResult.Denied("Calrator could not finalize the listing allowance reservation.");
            }
        }

        /// <summary>
        /// Best-effort release of a reservation: the server's answer is discarded and connectivity
        /// failures are swallowed. A blank token or an unactivated install returns without any
        /// call.
        /// </summary>
        public async Task ReleaseListingReservationAsync(string reservationToken)
        {
            if (!LicensingSettings.Enabled || string.IsNullOrWhiteSpace(reservationToken)) return;

            var cache = LicenseStorage.Load();
            if (string.IsNullOrWhiteSpace(cache.LicenseKey)) return;

            try
            {
                await SendAsync("/api/v1/license/validate", cache.LicenseKey,
                    "release", reservationToken, 1).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
            }
        }

        /// <summary>
        /// Refuses any base URL that is not absolute HTTPS or that carries user info, without
        /// contacting the network. Usage fields go out as null and 0 for plain activate or validate
        /// calls.
        /// </summary>
        private async Task<LicenseCheckResult> SendAsync(string path, string licenseKey,
            string usageAction = null, string usageReservationToken = null, int usageAmount = 0)
        {
            if (!Uri.TryCreate(LicensingSettings.ApiBaseUrl, UriKind.Absolute, out var endpoint)
                || endpoint.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(endpoint.UserInfo))
            {
                return LicenseCheckResult.Denied(
                    "The production licensing server must use a valid HTTPS address.");
            }

            var request = new
            {
                licenseKey = licenseKey.Trim().ToUpperInvariant(),
                deviceId = DeviceIdentity.GetDeviceId(),
                deviceName = Environment.MachineName,
                appVersion = GetAppVersion(),
                usageAction,
                usageReservationToken,
                usageAmount
            };

            using (var content = new StringContent(
                JsonConvert.SerializeObject(request),
                Encoding.UTF8,
                "application/json"))
            {
                // Posts to the configured string plus the path, not to the parsed Uri.
                // LicensingSettings trims trailing slashes so the join yields exactly one slash.
                using (var response = await Http
                    .PostAsync(LicensingSettings.ApiBaseUrl + path, content)
                    .ConfigureAwait(false))
                {
                    // Server errors (5xx) and rate limiting (429) are raised as
                    // HttpRequestException. Callers then treat them like an outage, which permits
                    // offline grace, rather than as a denial that wipes the cache.
                    if ((int)response.StatusCode >= 500 || response.StatusCode == (System.Net.HttpStatusCode)429)
                    {
                        throw new HttpRequestException("The licensing service is temporarily unavailable.");
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        return LicenseCheckResult.Denied(
                            "The licensing server rejected this request. Check your license key or contact Calrator support.");
                    }

                    // The body goes to ParseResponse with the key as the caller passed it. The key
                    // comparison there trims it and ignores case.
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ParseResponse(body, licenseKey);
                }
            }
        }

        /// <summary>
        /// Verifies with the embedded key. The three-argument overload accepts any key XML.
        /// </summary>
        internal static LicenseCheckResult ParseResponse(string body, string requestedKey)
        {
            return ParseResponse(body, requestedKey, PublicKeyXml);
        }

        /// <summary>
        /// Expects an envelope of the form {payload: object, signature: base64}. The signature is
        /// checked before any payload field is trusted. The allowed path requires ok to be true and
        /// the license key to match the requested one. The status must be "active" and the plan
        /// must be a known plan other than Unknown. A denial carries the mapped reason text and any
        /// usage figures.
        /// </summary>
        internal static LicenseCheckResult ParseResponse(
            string body,
            string requestedKey,
            string verificationKeyXml)
        {
            try
            {
                JObject envelope;
                // Date parsing is turned off so date-like strings stay strings. Duplicate property
                // names raise a parse error, so the parsed view cannot hold a different "payload"
                // or "ok" value than the signed text.
                using (var bodyReader = new JsonTextReader(new StringReader(body))
                {
                    DateParseHandling = DateParseHandling.None
                })
                {
                    envelope = JObject.Load(
                        bodyReader,
                        new JsonLoadSettings
                        {
                            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                        });
                }

                var payload = envelope["payload"] as JObject;
                var signature = (string)envelope["signature"];
                if (payload == null || string.IsNullOrWhiteSpace(signature))
                {
                    return LicenseCheckResult.Denied(
                        "The licensing server returned an invalid response.");
                }

                // The signature covers the exact payload text as sent. Re-serializing the JObject
                // could change whitespace or number formatting and break verification.
                var signedPayload = GetRawPayload(body);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Importing the public key this way does not persist a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(verificationKeyXml);

                    var signed = Encoding.UTF8.GetBytes(signedPayload);
                    // RSACryptoServiceProvider checks a PKCS#1 v1.5 signature over the SHA-256
                    // hash. Invalid base64 throws FormatException, which the catch below maps to a
                    // denial.
                    var valid = rsa.VerifyData(
                        signed,
                        CryptoConfig.MapNameToOID("SHA256"),
                        Convert.FromBase64String(signature));

                    if (!valid)
                    {
                        return LicenseCheckResult.Denied(
                            "The licensing response could not be verified. Contact Calrator support.");
                    }
                }

                var isOkToken = payload["ok"];
                // The ok value must be a JSON boolean, so the string "true" is rejected.
                if (isOkToken == null || isOkToken.Type != JTokenType.Boolean)
                {
                    return LicenseCheckResult.Denied(
                        "The licensing server returned an invalid response.");
                }

                if (!(bool)payload["ok"])
                {
                    var denied = LicenseCheckResult.Denied(DenialMessage((string)payload["reason"]));
                    ApplyUsage(denied, payload["usage"] as JObject);
                    return denied;
                }

                var license = payload["license"] as JObject;
                var entitlementJson = payload["entitlements"] as JObject;
                if (license == null
                    || entitlementJson == null
                    || !string.Equals((string)license["key"], requestedKey.Trim(), StringComparison.OrdinalIgnoreCase)
                    || (string)license["status"] != "active"
                    || !Enum.TryParse((string)license["plan"], true, out CalratorPlan plan)
                    || !Enum.IsDefined(typeof(CalratorPlan), plan)
                    || plan == CalratorPlan.Unknown)
                {
                    return LicenseCheckResult.Denied(
                        "The licensing response does not contain a valid active plan for this key.");
                }

                // Limits go through ReadLimit and features through ReadFeature. Missing, negative
                // or non-numeric limits therefore become 0, and flags become false unless they are
                // a JSON true.
                var entitlements = new LicenseEntitlements
                {
                    Plan = plan,
                    PlanName = (string)license["planName"] ?? plan.ToString(),
                    MaxDevices = ReadLimit(license["maxDevices"]),
                    MaxEbayAccounts = ReadLimit(entitlementJson["ebay_accounts"]),
                    MaxListings = ReadLimit(entitlementJson["monthly_listing_limit"]),
                    QuickList = ReadFeature(entitlementJson["quick_list"]),
                    BulkEdit = ReadFeature(entitlementJson["bulk_editor"]),
                    AdvancedSearch = ReadFeature(entitlementJson["advanced_search"]),
                    PrioritySync = ReadFeature(entitlementJson["priority_sync"])
                };

                // Each boolean entitlement is also stored under its JSON name, so
                // HasFeature("bulk_editor") works, as do flags that have no dedicated property.
                foreach (var property in entitlementJson.Properties())
                {
                    if (property.Value.Type == JTokenType.Boolean)
                    {
                        entitlements.Features[property.Name] = (bool)property.Value;
                    }
                }

                var allowed = new LicenseCheckResult
                {
                    Allowed = true,
                    Entitlements = entitlements,
                    Message = "License verified."
                };
                // When there is no usage block, the result keeps its int.MaxValue limit and
                // remaining defaults.
                ApplyUsage(allowed, payload["usage"] as JObject);
                return allowed;
            }
            catch (Exception ex) when (ex is JsonException
                || ex is CryptographicException
                || ex is FormatException
                || ex is ArgumentException
                || ex is InvalidOperationException
                || ex is OverflowException)
            {
                // Malformed JSON, a duplicate property, bad base64, bad key XML or a non-string
                // token cast to string all end in the same denial as a failed signature. Other
                // exception types propagate.
                return LicenseCheckResult.Denied(
                    "The licensing response could not be verified. Contact Calrator support.");
            }
        }

        /// <summary>
        /// Scans the tokens for "payload" at depth 1, meaning a direct child of the root object. It
        /// then cuts the raw text from the reader positions. With the body {"payload":{"a":1},...},
        /// the position after "{" is 12, so start is 11. After Skip, the reader sits on "}" at
        /// position 18, so end is 18 and the slice is {"a":1}.
        /// </summary>
        private static string GetRawPayload(string body)
        {
            using (var reader = new JsonTextReader(new StringReader(body))
            {
                DateParseHandling = DateParseHandling.None
            })
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.PropertyName
                        && reader.Depth == 1
                        && (string)reader.Value == "payload")
                    {
                        if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                        {
                            throw new JsonException("Missing payload.");
                        }

                        var start = JsonOffset(body, reader.LineNumber, reader.LinePosition) - 1;
                        reader.Skip();
                        var end = JsonOffset(body, reader.LineNumber, reader.LinePosition);
                        return body.Substring(start, end - start);
                    }
                }
            }

            throw new JsonException("Missing payload.");
        }

        private static int JsonOffset(string body, int line, int position)
        {
            var offset = 0;
            for (var currentLine = 1; currentLine < line; currentLine++)
            {
                while (offset < body.Length && body[offset] != '\r' && body[offset] != '\n')
                {
                    offset++;
                }

                if (offset < body.Length)
                {
                    if (body[offset++] == '\r' && offset < body.Length && body[offset] == '\n')
                    {
                        offset++;
                    }
                }
            }

            return offset + position;
        }

        private static bool ReadFeature(JToken token)
        {
            // Only a JSON boolean true counts. A string "true" or a missing token gives false.
            return token != null && token.Type == JTokenType.Boolean && (bool)token;
        }

        /// <summary>
        /// The value "unlimited" (in any case) maps to int.MaxValue. A null token casts to null and
        /// gives 0, as do negative numbers, non-numeric text and values beyond the int range. An
        /// integer token casts to its digits, so 25 becomes 25.
        /// </summary>
        private static int ReadLimit(JToken token)
        {
            if (string.Equals((string)token, "unlimited", StringComparison.OrdinalIgnoreCase))
            {
                return int.MaxValue;
            }

            return int.TryParse((string)token, out var value) && value >= 0 ? value : 0;
        }

        /// <summary>
        /// Fields missing from a present usage block become 0, not the int.MaxValue defaults. For
        /// example, a block without "limit" yields UsageLimit 0. An unparsable periodEnd leaves
        /// UsagePeriodEndUtc null.
        /// </summary>
        private static void ApplyUsage(LicenseCheckResult result, JObject usage)
        {
            if (result == null || usage == null) return;
            result.UsageUsed = ReadLimit(usage["used"]);
            result.UsagePending = ReadLimit(usage["pending"]);
            result.UsageLimit = ReadLimit(usage["limit"]);
            result.UsageRemaining = ReadLimit(usage["remaining"]);
            result.UsageReservationToken = (string)usage["reservationToken"];
            if (DateTime.TryParse((string)usage["periodEnd"], null, DateTimeStyles.RoundtripKind, out var periodEnd))
                result.UsagePeriodEndUtc = periodEnd.ToUniversalTime();
        }

        /// <summary>
        /// A null or unrecognized reason code falls through to the generic invalid-or-inactive
        /// message.
        /// </summary>
        private static string DenialMessage(string reason)
        {
            switch (reason)
            {
                case "device_limit":
                    return "This license has reached its computer limit. Manage your devices in your Calrator account or contact support.";
                case "expired":
                    return "Your Calrator license has expired. Renew your subscription and try again.";
                case "device_required":
                    return "This computer could not be identified. Contact Calrator support.";
                case "monthly_listing_limit":
                    return "You have reached the monthly new-listing limit for your Calrator plan. Upgrade your plan or wait for the next billing period.";
                case "invalid_usage_reservation":
                    return "Calrator could not confirm the monthly listing reservation. Try submitting the listing again.";
                default:
                    return "This license is invalid or inactive. Check the key in your Calrator account and confirm your subscription is active.";
            }
        }

        private static bool IsConnectivityFailure(Exception ex)
        {
            // This covers network errors, the HttpClient timeout (TaskCanceledException) and the
            // 5xx or 429 responses that SendAsync rethrows. Every other exception propagates.
            return ex is HttpRequestException || ex is TaskCanceledException;
        }

        private static string GetAppVersion()
        {
            try
            {
                // Returns "unknown" if the assembly has no version or reading it fails.
                return typeof(LicenseClient).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }
    }

    /// <summary>
    /// Decides at startup whether the app may run and keeps rechecking while it runs.
    /// EnsureAuthorized blocks the calling thread on ValidateAsync. That works only because every
    /// await inside LicenseClient uses ConfigureAwait(false), so no continuation needs the blocked
    /// UI thread.
    /// </summary>
    internal static class LicenseGate
    {
        private static System.Windows.Threading.DispatcherTimer _validationTimer;
        private static bool _periodicCheckRunning;

        /// <summary>
        /// When licensing is disabled, publishes unlimited development entitlements. Their Features
        /// dictionary stays empty, so HasFeature returns false for every name. With no cached key,
        /// the activation window must return true before validation runs. A denial offers one
        /// chance to enter another key, followed by a single revalidation. An offline grace result
        /// is allowed, with an information box.
        /// </summary>
        public static bool EnsureAuthorized()
        {
            if (!LicensingSettings.Enabled)
            {
                CurrentLicense.Set(new LicenseEntitlements
                {
                    Plan = CalratorPlan.Unlimited,
                    PlanName = "Development",
                    MaxDevices = int.MaxValue,
                    MaxEbayAccounts = int.MaxValue,
                    MaxListings = int.MaxValue,
                    AdvancedSearch = true,
                    BulkEdit = true,
                    QuickList = true,
                    PrioritySync = true
                }, false);
                return true;
            }

            var client = new LicenseClient();
            var cache = LicenseStorage.Load();

            if (string.IsNullOrWhiteSpace(cache.LicenseKey))
            {
                var activation = new ZenriDex.LicenseActivationWindow();
                if (!activation.ShowDialog().GetValueOrDefault())
                {
                    return false;
                }
            }

            var result = client.ValidateAsync().GetAwaiter().GetResult();
            if (result.Allowed)
            {
                if (result.OfflineGrace)
                {
                    System.Windows.MessageBox.Show(
                        result.Message,
                        "Calrator Offline Mode",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                return true;
            }

            var retry = System.Windows.MessageBox.Show(
                (result.Message ?? "This Calrator subscription is not currently authorized.")
                + "\n\nWould you like to enter a different license key?",
                "Calrator Subscription Required",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (retry == System.Windows.MessageBoxResult.Yes)
            {
                var activation = new ZenriDex.LicenseActivationWindow();
                if (activation.ShowDialog().GetValueOrDefault())
                {
                    result = client.ValidateAsync().GetAwaiter().GetResult();
                    return result.Allowed;
                }
            }

            return false;
        }

        /// <summary>
        /// Calling this more than once is harmless, because an existing timer makes it return. The
        /// await in the tick handler has no ConfigureAwait, so the code after it resumes on the
        /// dispatcher, where MessageBox and Shutdown run.
        /// </summary>
        public static void StartPeriodicValidation()
        {
            if (!LicensingSettings.Enabled || _validationTimer != null)
            {
                return;
            }

            _validationTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(15)
            };

            _validationTimer.Tick += async (sender, args) =>
            {
                // An async tick can still be awaiting when the next tick fires. This flag skips
                // any overlapping check.
                if (_periodicCheckRunning)
                {
                    return;
                }

                _periodicCheckRunning = true;
                try
                {
                    var result = await new LicenseClient().ValidateAsync();
                    // Offline grace counts as allowed, so the app keeps running until the grace
                    // period runs out.
                    if (result.Allowed)
                    {
                        return;
                    }

                    // The timer is stopped before the modal box so that no further ticks run
                    // during the dialog or the shutdown.
                    _validationTimer.Stop();
                    System.Windows.MessageBox.Show(
                        result.Message ?? "This Calrator subscription is no longer authorized.",
                        "Calrator Subscription Required",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    System.Windows.Application.Current.Shutdown();
                }
                finally
                {
                    _periodicCheckRunning = false;
                }
            };

            _validationTimer.Start();
        }
    }
}
