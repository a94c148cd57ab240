/*
 * Reads a CSV file of listings and turns each data record into a ListingRow, collecting per-record
 * error messages and unrecognised header names into a CsvImportResult. Import checks the path,
 * refreshes the static lookup dictionaries, and then calls ParseNextRow repeatedly; ParseNextRow
 * splits one quoted CSV record into fields. Each record goes to BuildRow, which finds columns by
 * header name through lists of accepted aliases and parses and range-checks numbers, booleans and
 * dates. BuildRow also resolves the eBay category through the shared dictionaries and copies
 * policies and store categories through. A record that throws is recorded in Errors under its
 * record number, and the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ZenriDex;
using Calrator.Models;

namespace Calrator.Services
{
    /// <summary>
    /// CSV parser and import mapper for listing rows.
    /// Store categories and shipping, payment and return profiles are passed through
    /// as they were provided in the CSV, without validation or lookup.
    /// For eBay categories only, an ID-to-name or name-to-ID lookup is performed
    /// when one value is provided but not the other.
    /// </summary>
    public class CsvImportService
    {
        /// <summary>
        /// Header names compared case-insensitively after trimming. A header outside this set is
        /// only reported in UnknownHeaders, because BuildRow asks for columns by its own names and
        /// never consults this set.
        /// </summary>
        private static readonly HashSet<string> KnownHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Title", "SubTitle", "Description", "Price", "Quantity", "QuantityToList", "SKU", "Sku",
            "ListingType", "ListingDuration", "Condition", "ConditionId", "ConditionID", "ConditionDescription",
            "CategoryId", "CategoryID", "CategoryName", "Primary Category ID", "Primary Category",
            "StoreCategoryId", "StoreCategoryID", "StoreCategoryName", "Store Category ID", "Store Category",
            "EbayCategoryId", "EbayCategoryID", "EbayCategoryName",
            "ShippingPolicyId", "ShippingPolicyName", "ShippingProfileId", "ShippingProfileName", "Shipping Policy ID", "Shipping Profile ID", "Shipping Policy", "Shipping Profile Name",
            "PaymentPolicyId", "PaymentPolicyName", "PaymentProfileId", "PaymentProfileName", "Payment Policy ID", "Payment Profile ID", "Payment Policy", "Payment Profile Name",
            "ReturnPolicyId", "ReturnPolicyName", "ReturnProfileId", "ReturnProfileName", "Return Policy ID", "Return Profile ID", "Return Policy", "Return Profile Name",
            "Brand", "MPN", "UPC", "EAN", "ISBN", "ItemLocation", "ItemLocationCity", "ItemLocationState", "ItemLocationId", "PostalCode", "Country",
            "DispatchDays", "DispatchTimeMax", "Weight", "WeightLbs", "WeightOz", "WeightUnit", "Length", "Width", "Height", "DimensionUnit",
            "Currency", "BuyItNowPrice", "ReservePrice", "StartPrice", "MinBidIncrement", "LotSize",
            "BestOffer", "BestOfferAutoAcceptPrice", "BestOfferMinimumPrice", "MinimumBestOfferPrice",
            "ItemSpecifics", "Tags", "Notes", "PrivateListing", "CharityId", "CharityPercentage", "DonationPercent", "ScheduledStartTime", "ScheduledAt",
            "Picture 1", "Picture 2", "Picture 3", "Picture 4", "Picture 5", "Picture 6", "Picture 7", "Picture 8", "Picture 9", "Picture 10", "Picture 11", "Picture 12"
        };

        // In-memory dictionaries for fallback resolution (populated once per import)
        private static Dictionary<long, string> _categoryIdToName = null;
        /// <summary>
        /// Reverse of _categoryIdToName, keyed case-insensitively, so a name-only row with "books"
        /// can find the ID stored under "Books".
        /// </summary>
        private static Dictionary<string, long> _categoryNameToId = null;

        // Store category dictionaries
        private static Dictionary<string, string> _storeCategoryIdToName = null;
        /// <summary>
        /// Rebuilt on each Import, but BuildRow copies store categories through
        /// PassThroughStringLookup without reading these maps.
        /// </summary>
        private static Dictionary<string, string> _storeCategoryNameToId = null;

        // Business policy dictionaries
        private static Dictionary<string, long> _shippingPolicyNameToId = null;
        /// <summary>
        /// Policy maps are static, so every instance shares them and each Import replaces them;
        /// BuildRow copies policies through PassThroughLongLookup without consulting them.
        /// </summary>
        private static Dictionary<long, string> _shippingPolicyIdToName = null;

        private static Dictionary<string, long> _paymentPolicyNameToId = null;
        private static Dictionary<long, string> _paymentPolicyIdToName = null;

        private static Dictionary<string, long> _returnPolicyNameToId = null;
        private static Dictionary<long, string> _returnPolicyIdToName = null;

        /// <summary>
        /// Throws ArgumentException for a blank path and FileNotFoundException for a missing file
        /// before anything is read. An empty file returns a result with no rows, errors or headers.
        /// </summary>
        public CsvImportResult Import(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be empty.", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("CSV file not found.", filePath);

            var result = new CsvImportResult();

            // Load fallback dictionaries once for this import
            LoadLookupDictionaries();

            // The file is decoded as UTF-8 and read one character at a time by ParseNextRow; the
            // using block disposes the reader when the method returns.
            using (var reader = new StreamReader(filePath, Encoding.UTF8))
            {
                // The first record is the header row; ParseNextRow returns null only when the file
                // is empty.
                var headerValues = ParseNextRow(reader);
                if (headerValues == null || headerValues.Count == 0)
                    return result;

                // Trimming lets " Title " match "Title" both in the KnownHeaders check and in
                // BuildRow's lookups.
                headerValues = headerValues.Select(h => h.Trim()).ToList();

                // Identify and save any completely unknown/unhandled headers
                foreach (var h in headerValues)
                {
                    if (!KnownHeaders.Contains(h))
                    {
                        result.UnknownHeaders.Add(h);
                    }
                }

                // The header is record 1, so the first data record is numbered 2. The counter
                // counts records, not lines, so a quoted field that spans several lines makes it
                // differ from the physical line number.
                int rowNum = 1;
                while (true)
                {
                    // Incremented before reading, so skipped blank lines and failed rows still use
                    // up a number.
                    rowNum++;
                    var colValues = ParseNextRow(reader);
                    if (colValues == null)
                        break;

                    // A blank or whitespace-only line parses as one field and is skipped here, so
                    // trailing or separating blank lines do not fail the Title check.
                    if (colValues.Count == 1 && string.IsNullOrWhiteSpace(colValues[0]))
                        continue;

                    try
                    {
                        // BuildRow reads the static category dictionaries loaded above, so they
                        // must be set before this call.
                        var row = BuildRow(headerValues, colValues, rowNum);
                        result.Rows.Add(row);
                    }
                    catch (CsvRowException ex)
                    {
                        // Keyed by record number. The failed row is left out of Rows and the loop
                        // continues with the next record.
                        result.Errors[rowNum] = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are also confined to their own row, with a prefix that
                        // sets them apart from validation messages.
                        result.Errors[rowNum] = "Unexpected error: " + ex.Message;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds every lookup map. Each reverse map comes from ToDictionary, which throws
        /// ArgumentException if two entries share a value, for example two category IDs both named
        /// "Books" (compared case-insensitively). Because this runs before any record is read, such
        /// a throw ends Import as a whole rather than failing one row.
        /// </summary>
        private static void LoadLookupDictionaries()
        {
            _categoryIdToName = LoadCategoryIdToNameDictionary();
            _categoryNameToId = _categoryIdToName.ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);

            _storeCategoryIdToName = LoadStoreCategoryIdToNameDictionary();
            _storeCategoryNameToId = _storeCategoryIdToName.ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);

            _shippingPolicyNameToId = LoadShippingPolicyNameToIdDictionary();
            _shippingPolicyIdToName = _shippingPolicyNameToId.ToDictionary(x => x.Value, x => x.Key);

            _paymentPolicyNameToId = LoadPaymentPolicyNameToIdDictionary();
            _paymentPolicyIdToName = _paymentPolicyNameToId.ToDictionary(x => x.Value, x => x.Key);

            _returnPolicyNameToId = LoadReturnPolicyNameToIdDictionary();
            _returnPolicyIdToName = _returnPolicyNameToId.ToDictionary(x => x.Value, x => x.Key);
        }

        /// <summary>
        /// Feeds the eBay category fallback; a new dictionary is created on every Import call.
        /// </summary>
        private static Dictionary<long, string> LoadCategoryIdToNameDictionary()
        {
            return new Dictionary<long, string>();
        }

        private static Dictionary<string, string> LoadStoreCategoryIdToNameDictionary()
        {
            return new Dictionary<string, string>();
        }

        private static Dictionary<string, long> LoadShippingPolicyNameToIdDictionary()
        {
            return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, long> LoadPaymentPolicyNameToIdDictionary()
        {
            return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, long> LoadReturnPolicyNameToIdDictionary()
        {
            return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pass-through lookup for long-based policies: ID or Name exactly as provided (no lookup, no validation)
        /// </summary>
        private static (long? id, string name) PassThroughLongLookup(long? providedId, string providedName)
        {
            // A whitespace-only name becomes null and everything else is returned as given, so
            // (42, "") gives (42, null) and (null, "Standard") gives (null, "Standard").
            if (providedId.HasValue && !string.IsNullOrWhiteSpace(providedName))
            {
                return (providedId, providedName);
            }
            if (providedId.HasValue && string.IsNullOrWhiteSpace(providedName))
            {
                return (providedId, null);
            }
            if (!providedId.HasValue && !string.IsNullOrWhiteSpace(providedName))
            {
                return (null, providedName);
            }
            return (null, null);
        }

        /// <summary>
        /// Pass-through lookup for string-based properties (store categories): ID or Name as provided, trimmed (no lookup, no validation)
        /// Empty/whitespace values become null.
        /// </summary>
        private static (string id, string name) PassThroughStringLookup(string providedId, string providedName)
        {
            // After this trimming and nulling, the checks below only ever see null or non-blank
            // text; for example, ("  7 ", " ") becomes ("7", null).
            providedId = string.IsNullOrWhiteSpace(providedId) ? null : providedId.Trim();
            providedName = string.IsNullOrWhiteSpace(providedName) ? null : providedName.Trim();

            if (!string.IsNullOrWhiteSpace(providedId) && !string.IsNullOrWhiteSpace(providedName))
            {
                return (providedId, providedName);
            }
            if (!string.IsNullOrWhiteSpace(providedId) && string.IsNullOrWhiteSpace(providedName))
            {
                return (providedId, null);
            }
            if (string.IsNullOrWhiteSpace(providedId) && !string.IsNullOrWhiteSpace(providedName))
            {
                return (null, providedName);
            }
            return (null, null);
        }

        /// <summary>
        /// Fallback lookup for categories: If one is given without the other, attempt reverse lookup
        /// </summary>
        private static (long? id, string name) ResolveCategoryWithFallback(
            long? providedId,
            string providedName,
            Dictionary<long, string> idToNameDict,
            Dictionary<string, long> nameToIdDict)
        {
            // Both provided – pass through
            if (providedId.HasValue && !string.IsNullOrWhiteSpace(providedName))
            {
                // When both are present, the provided name is kept even if the dictionary maps the
                // ID to a different name.
                return (providedId, providedName);
            }

            // ID only – attempt to fill in the name
            if (providedId.HasValue && string.IsNullOrWhiteSpace(providedName))
            {
                // The ?. operator makes a null dictionary behave like a failed lookup; "== true"
                // is needed because ?. yields bool?.
                if (idToNameDict?.TryGetValue(providedId.Value, out string foundName) == true)
                {
                    // For example, ID 100 with a blank name returns 100 together with the name
                    // stored for 100, if the map has one.
                    return (providedId, foundName);
                }
                return (providedId, null);
            }

            // Name only – attempt to fill in the ID
            if (!providedId.HasValue && !string.IsNullOrWhiteSpace(providedName))
            {
                // The name lookup uses the map's own comparer, which is case-insensitive for
                // _categoryNameToId.
                if (nameToIdDict?.TryGetValue(providedName, out long foundId) == true)
                {
                    return (foundId, providedName);
                }
                // When the name is not found, it is kept alone and the ID stays null; the row does
                // not fail.
                return (null, providedName);
            }

            // Neither provided
            return (null, null);
        }

        /// <summary>
        /// Maps one parsed record onto a ListingRow by header name. The local helpers share headers
        /// and values, and any CsvRowException they throw aborts the whole row, which Import then
        /// records under its number.
        /// </summary>
        private static ListingRow BuildRow(List<string> headers, List<string> values, int rowNum)
        {
            string GetVal(string header)
            {
                // Linear, case-insensitive header search. With duplicate headers the first column
                // wins. A column past the end of a short record reads as empty, so missing
                // trailing cells behave like blank cells.
                int idx = headers.FindIndex(h => string.Equals(h, header, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0 && idx < values.Count)
                {
                    // Values are trimmed, so the parsers and NullIfEmpty never see surrounding
                    // spaces; GetVal returns an empty string, never null, for a missing column.
                    return values[idx].Trim();
                }
                return string.Empty;
            }

            string GetValFromAny(params string[] possibleHeaders)
            {
                // Returns the first non-empty value in the given order. For example, a blank
                // CategoryId with "123" under "Primary Category ID" gives "123", and later aliases
                // are ignored once an earlier one has text.
                foreach (var h in possibleHeaders)
                {
                    var val = GetVal(h);
                    if (!string.IsNullOrEmpty(val)) return val;
                }
                return string.Empty;
            }

            decimal? ParseDecimalNullable(string col)
            {
                var sVal = GetVal(col);
                if (string.IsNullOrEmpty(sVal)) return null;
                // NumberStyles.Any with the invariant culture accepts "1,200.50" as 1200.50,
                // exponents, and "(5)" as -5. A comma used as a decimal mark, as in "12,5", is
                // read as a thousands separator and gives 125.
                if (decimal.TryParse(sVal, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
                    return d;
                // A blank cell yields null, but unparseable text fails the whole row instead of
                // being dropped.
                throw new CsvRowException($"Column '{col}' has invalid decimal value '{sVal}'.");
            }

            decimal? ParseDecimalFromAny(params string[] possibleCols)
            {
                var sVal = GetValFromAny(possibleCols);
                if (string.IsNullOrEmpty(sVal)) return null;
                if (decimal.TryParse(sVal, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
                    return d;
                throw new CsvRowException($"Columns '{string.Join(", ", possibleCols)}' has invalid decimal value '{sVal}'.");
            }

            int? ParseIntNullable(string col)
            {
                var sVal = GetVal(col);
                if (string.IsNullOrEmpty(sVal)) return null;
                // int.TryParse here uses the current culture and integer style, so "1,000", "2.0"
                // or a value beyond int's range fail the row.
                if (int.TryParse(sVal, out int n))
                    return n;
                throw new CsvRowException($"Column '{col}' has invalid integer value '{sVal}'.");
            }

            int? ParseIntFromAny(params string[] possibleCols)
            {
                var sVal = GetValFromAny(possibleCols);
                if (string.IsNullOrEmpty(sVal)) return null;
                if (int.TryParse(sVal, out int n))
                    return n;
                throw new CsvRowException($"Columns '{string.Join(", ", possibleCols)}' has invalid integer value '{sVal}'.");
            }

            long? ParseLongNullable(string col)
            {
                var sVal = GetVal(col);
                if (string.IsNullOrEmpty(sVal)) return null;
                // Same rules as ParseIntNullable but with long's range; a value too large for long
                // fails the row rather than overflowing.
                if (long.TryParse(sVal, out long n))
                    return n;
                throw new CsvRowException($"Column '{col}' has invalid integer value '{sVal}'.");
            }

            long? ParseLongFromAny(params string[] possibleCols)
            {
                var sVal = GetValFromAny(possibleCols);
                if (string.IsNullOrEmpty(sVal)) return null;
                if (long.TryParse(sVal, out long n))
                    return n;
                throw new CsvRowException($"Columns '{string.Join(", ", possibleCols)}' has invalid integer value '{sVal}'.");
            }

            // A blank cell returns defaultValue (false unless given). Only true and false in any
            // case, 1 and 0 are accepted, so "yes" fails the row.
            bool ParseBoolNullableChecking(string col, bool defaultValue = false)
            {
                var sVal = GetVal(col);
                if (string.IsNullOrEmpty(sVal)) return defaultValue;
                if (sVal.Equals("true", StringComparison.OrdinalIgnoreCase) || sVal == "1")
                    return true;
                if (sVal.Equals("false", StringComparison.OrdinalIgnoreCase) || sVal == "0")
                    return false;
                throw new CsvRowException($"Column '{col}' has invalid boolean value '{sVal}' (use true/false or 1/0).");
            }

            DateTime? ParseDateNullable(string col)
            {
                var sVal = GetVal(col);
                if (string.IsNullOrEmpty(sVal)) return null;
                // DateTime.TryParse uses the current culture, so whether a numeric date is read
                // day-first or month-first depends on the machine's settings.
                if (DateTime.TryParse(sVal, out DateTime d))
                    return d;
                throw new CsvRowException($"Column '{col}' has invalid date/time value '{sVal}'.");
            }

            // --- PASS-THROUGH POLICY IMPORT ---
            // All business policy profiles (Shipping/Payment/Return) and store categories 
            // are imported as they are provided in the CSV without validation, database lookup, or action.
            // Only fallback lookups between ID/name are expected for eBay categories.

            string titleVal = GetVal("Title");
            // Title is the only column whose absence fails a row.
            if (string.IsNullOrWhiteSpace(titleVal))
                throw new CsvRowException("Title is required and cannot be blank.");

            // A blank Price leaves 0 rather than failing the row.
            decimal priceVal = 0;
            string priceStr = GetVal("Price");
            if (!string.IsNullOrEmpty(priceStr))
            {
                if (!decimal.TryParse(priceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out priceVal))
                    throw new CsvRowException($"Column 'Price' has invalid value '{priceStr}'.");
                // The sign is checked after parsing, so "(5)" parses as -5 and is rejected here.
                if (priceVal < 0)
                    throw new CsvRowException("Price cannot be negative.");
            }

            // A blank Quantity defaults to 1, and 0 is allowed.
            int quantityVal = ParseIntNullable("Quantity") ?? 1;
            if (quantityVal < 0)
                throw new CsvRowException("Quantity cannot be negative.");

            // WeightLbs wins; otherwise Weight is used when it parses as a whole int. A failed int
            // parse does not throw here, which leaves decimal weights to the split below.
            int? weightLbs = ParseIntNullable("WeightLbs") ?? (int.TryParse(GetVal("Weight"), out int wholeWeight) ? wholeWeight : (int?)null);
            int? weightOz = ParseIntNullable("WeightOz");

            // A Weight such as "2.5" fails the int parse above and is split here. The floor gives
            // 2 lb and Math.Round(0.5 × 16) gives 8 oz, replacing any WeightOz value. A
            // non-numeric Weight throws from ParseDecimalNullable and fails the row.
            if (!weightLbs.HasValue)
            {
                decimal? combinedWeightLbs = ParseDecimalNullable("Weight");
                if (combinedWeightLbs.HasValue)
                {
                    weightLbs = (int)Math.Floor(combinedWeightLbs.Value);
                    // Math.Round on decimal rounds halves to even; for example, 1.03125 lb leaves
                    // 0.5 × 16 = 0.5 oz, which becomes 0.
                    weightOz = (int)Math.Round((combinedWeightLbs.Value - weightLbs.Value) * 16);
                }
            }

            // ItemSpecifics is only split into key=value pairs; the keys and values themselves are
            // not checked.
            string itemSpecificsJson = BuildItemSpecificsJson(GetVal("ItemSpecifics"));

            // Parse eBay Category (ID + Name) and perform fallback lookup if one is missing
            long? ebayCategoryId = ParseLongFromAny("CategoryId", "CategoryID", "Primary Category ID");
            // The ID and the name come from separate alias lists, so an ID in "Primary Category
            // ID" can pair with a name in "CategoryName". A non-numeric ID fails the row through
            // ParseLongFromAny.
            string ebayCategoryName = NullIfEmpty(GetValFromAny("CategoryName", "Primary Category"));

            // Apply fallback lookup for eBay Category only
            var ebayCategoryResult = ResolveCategoryWithFallback(
                ebayCategoryId,
                ebayCategoryName,
                _categoryIdToName,
                _categoryNameToId);

            // From here on the resolved pair replaces the raw values, but the EbayCategoryId
            // property below reads the raw columns again.
            ebayCategoryId = ebayCategoryResult.id;
            ebayCategoryName = ebayCategoryResult.name;

            // Parse Store Category (ID + Name) and PASS THROUGH without lookup or validation
            string storeCategoryIdRaw = NullIfEmpty(GetValFromAny("StoreCategoryId", "StoreCategoryID", "Store Category ID"));
            // Already trimmed and nulled, so PassThroughStringLookup returns these values
            // unchanged.
            string storeCategoryNameRaw = NullIfEmpty(GetValFromAny("StoreCategoryName", "Store Category"));

            var storeCategoryPassThrough = PassThroughStringLookup(storeCategoryIdRaw, storeCategoryNameRaw);
            string storeCategoryId = storeCategoryPassThrough.id;
            string storeCategoryName = storeCategoryPassThrough.name;

            if (string.IsNullOrWhiteSpace(storeCategoryId) && string.IsNullOrWhiteSpace(storeCategoryName))
            {
                storeCategoryId = null;
                storeCategoryName = null;
            }

            // Parse Business Policies (Shipping/Payment/Return) and PASS THROUGH without lookup or validation
            long? shippingIdRaw = ParseLongFromAny("ShippingPolicyId", "ShippingProfileId", "Shipping Policy ID", "Shipping Profile ID");
            // Any name text is accepted, while an ID column that is not a whole number fails the
            // row.
            string shippingNameRaw = NullIfEmpty(GetValFromAny("ShippingPolicyName", "ShippingProfileName", "Shipping Policy", "Shipping Profile Name"));
            // Copies the pair through as read, without touching _shippingPolicyNameToId or
            // _shippingPolicyIdToName.
            var shippingPassThrough = PassThroughLongLookup(shippingIdRaw, shippingNameRaw);
            long? shippingPolicyId = shippingPassThrough.id;
            string shippingPolicyName = shippingPassThrough.name;

            // Payment policy passes through as provided (no validation/lookup)
            long? paymentIdRaw = ParseLongFromAny("PaymentPolicyId", "PaymentProfileId", "Payment Policy ID", "Payment Profile ID");
            string paymentNameRaw = NullIfEmpty(GetValFromAny("PaymentPolicyName", "PaymentProfileName", "Payment Policy", "Payment Profile Name"));
            var paymentPassThrough = PassThroughLongLookup(paymentIdRaw, paymentNameRaw);
            long? paymentPolicyId = paymentPassThrough.id;
            string paymentPolicyName = paymentPassThrough.name;

            // Return policy passes through as provided (no validation/lookup)
            long? returnIdRaw = ParseLongFromAny("ReturnPolicyId", "ReturnProfileId", "Return Policy ID", "Return Profile ID");
            string returnNameRaw = NullIfEmpty(GetValFromAny("ReturnPolicyName", "ReturnProfileName", "Return Policy", "Return Profile Name"));
            var returnPassThrough = PassThroughLongLookup(returnIdRaw, returnNameRaw);
            long? returnPolicyId = returnPassThrough.id;
            string returnPolicyName = returnPassThrough.name;

            // One timestamp is shared by all pictures of this row.
            var now = DateTime.Now;

            // EbayCategoryId stores the raw ID text in its own alias order, with EbayCategoryId
            // first, not the resolved CategoryId. For paired aliases such as
            // DispatchTimeMax/DispatchDays or ScheduledStartTime/ScheduledAt, the second is read
            // only when the first is blank. An invalid first value fails the row before the second
            // is tried.
            var row = new ListingRow
            {
                ListingId = 0,
                Title = titleVal,
                SubTitle = NullIfEmpty(GetVal("SubTitle")),
                Description = NullIfEmpty(GetVal("Description")),
                Price = priceVal,
                Quantity = quantityVal,
                QuantityToList = ParseIntNullable("QuantityToList"),
                Sku = NullIfEmpty(GetVal("SKU") ?? GetVal("Sku")),
                ConditionId = ParseIntNullable("ConditionId") ?? ParseIntNullable("ConditionID"),
                ConditionName = NullIfEmpty(GetVal("Condition")),
                ConditionDescription = NullIfEmpty(GetVal("ConditionDescription")),
                CategoryId = ebayCategoryId,
                CategoryName = ebayCategoryName,
                EbayCategoryId = NullIfEmpty(GetValFromAny("EbayCategoryId", "EbayCategoryID", "Primary Category ID", "CategoryId", "CategoryID")),
                EbayCategoryName = NullIfEmpty(GetValFromAny("EbayCategoryName", "Primary Category", "CategoryName")),
                StoreCategoryId = storeCategoryId,
                StoreCategoryName = storeCategoryName,
                ShippingPolicyId = shippingPolicyId,
                ShippingPolicyName = shippingPolicyName,
                PaymentPolicyId = paymentPolicyId,
                PaymentPolicyName = paymentPolicyName,
                ReturnPolicyId = returnPolicyId,
                ReturnPolicyName = returnPolicyName,
                ListingType = NullIfEmpty(GetVal("ListingType")) ?? "FixedPriceItem",
                ListingDuration = NullIfEmpty(GetVal("ListingDuration")) ?? "GTC",
                Currency = NullIfEmpty(GetVal("Currency")) ?? "USD",
                BestOfferEnabled = ParseBoolNullableChecking("BestOffer"),
                BestOfferAutoAcceptPrice = ParseDecimalNullable("BestOfferAutoAcceptPrice"),
                MinimumBestOfferPrice = ParseDecimalNullable("BestOfferMinimumPrice") ?? ParseDecimalNullable("MinimumBestOfferPrice"),
                BuyItNowPrice = ParseDecimalNullable("BuyItNowPrice"),
                ReservePrice = ParseDecimalNullable("ReservePrice"),
                Country = NullIfEmpty(GetVal("Country")),
                PostalCode = NullIfEmpty(GetVal("PostalCode")),
                ItemLocation = NullIfEmpty(GetVal("ItemLocation")),
                ItemLocationCity = NullIfEmpty(GetVal("ItemLocationCity")),
                ItemLocationState = NullIfEmpty(GetVal("ItemLocationState")),
                ItemLocationId = ParseIntNullable("ItemLocationId"),
                DispatchTimeMax = ParseIntNullable("DispatchTimeMax") ?? ParseIntNullable("DispatchDays"),
                WeightLbs = weightLbs,
                WeightOz = weightOz,
                ItemSpecificsJson = itemSpecificsJson,
                CharityId = NullIfEmpty(GetVal("CharityId")),
                DonationPercent = ParseDecimalNullable("CharityPercentage") ?? ParseDecimalNullable("DonationPercent"),
                ScheduledAt = ParseDateNullable("ScheduledStartTime") ?? ParseDateNullable("ScheduledAt"),
                IsArchived = false,
                Status = null
            };

            var validPictures = new List<Picture>();
            // Columns Picture 1 to Picture 12 map to SortOrder 0 to 11. Blank slots are skipped
            // without renumbering, so pictures in slots 1 and 3 get SortOrder 0 and 2.
            for (int i = 1; i <= 12; i++)
            {
                string picPath = GetVal($"Picture {i}");
                // Paths are stored exactly as written in the CSV, and no file check is made.
                if (!string.IsNullOrEmpty(picPath))
                {
                    validPictures.Add(new Picture
                    {
                        LocalPath = picPath,
                        SortOrder = i - 1,
                        DateAdded = now
                    });
                }
            }

            // With no pictures, Pictures keeps whatever value ListingRow gives it by default.
            if (validPictures.Count > 0)
            {
                row.Pictures = validPictures;
            }

            return row;
        }

        private static string BuildItemSpecificsJson(string raw)
        {
            // Pairs are separated by "|" and each is split at its first "=", so "Color=Red|Size=M"
            // gives {"Color":"Red","Size":"M"}.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var specs = new Dictionary<string, string>();
            foreach (var part in raw.Split('|'))
            {
                int eq = part.IndexOf('=');
                // "eq > 0" skips parts with no "=" or a leading one, such as "=Red". A value may
                // itself contain "=", since only the first one splits.
                if (eq > 0)
                {
                    string key = part.Substring(0, eq).Trim();
                    string val = part.Substring(eq + 1).Trim();
                    // A key that is blank after trimming is skipped. Keys are case-sensitive, and
                    // a repeated key keeps its last value.
                    if (!string.IsNullOrEmpty(key))
                        specs[key] = val;
                }
            }

            // Returns null rather than "{}" when no pair survives.
            return specs.Count > 0 ? JsonConvert.SerializeObject(specs) : null;
        }

        /// <summary>
        /// Reads one record character by character. Commas split fields outside quotes, and CR, LF
        /// or CRLF end the record; commas and line breaks inside quotes stay in the field. The
        /// result always holds at least one field.
        /// </summary>
        private static List<string> ParseNextRow(StreamReader reader)
        {
            // Checked first so that a trailing newline after the last record does not produce an
            // extra empty record.
            if (reader.EndOfStream)
                return null;

            var fields = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            while (true)
            {
                // End of stream ends the record even while inQuotes is still true, keeping what
                // was read.
                int intCh = reader.Read();
                if (intCh == -1)
                {
                    fields.Add(sb.ToString());
                    return fields;
                }

                char ch = (char)intCh;

                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        int peek = reader.Peek();
                        // For example, "a""b" yields a"b, while a lone quote closes the quoted
                        // section.
                        if (peek != -1 && (char)peek == '"')
                        {
                            reader.Read();
                            sb.Append('"');
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
                else
                {
                    // A quote anywhere in an unquoted field turns quoting on, so ab"c,d"e reads as
                    // one field, abc,de.
                    if (ch == '"')
                    {
                        inQuotes = true;
                    }
                    else if (ch == ',')
                    {
                        fields.Add(sb.ToString());
                        sb.Clear();
                    }
                    else if (ch == '\r')
                    {
                        // Consuming the LF keeps CRLF files from producing an empty record after
                        // each line.
                        if (reader.Peek() != -1 && (char)reader.Peek() == '\n')
                        {
                            reader.Read();
                        }
                        fields.Add(sb.ToString());
                        return fields;
                    }
                    else if (ch == '\n')
                    {
                        fields.Add(sb.ToString());
                        return fields;
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
            }
        }

        /// <summary>
        /// Whitespace-only text counts as empty, so "  " becomes null and any other text is
        /// returned as is.
        /// </summary>
        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
    }

    /// <summary>
    /// Signals a row-level validation failure; Import stores its message without the "Unexpected
    /// error" prefix and moves on to the next record.
    /// </summary>
    internal class CsvRowException : Exception
    {
        public CsvRowException(string message) : base(message)
        {
        }
    }
}
