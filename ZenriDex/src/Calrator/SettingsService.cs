/*
 * Keeps user interface preferences in a JSON file under the roaming application data folder and
 * serves them through one shared SettingsService. LoadPreferences reads the file once and caches
 * the object; every later call, including those from the font and title helpers, returns that same
 * instance without touching the disk. SavePreferences replaces the cache, writes the file and then
 * raises PreferencesChanged so listeners can reapply settings. Read and write failures are
 * swallowed, so callers always get a preferences object and saving lets no file error reach them.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Calrator
{
    /// <summary>
    /// The initializer defaults apply to a new object and to any property missing from the stored
    /// JSON, since Json.NET sets only the properties present in the file.
    /// </summary>
    public class AppPreferences
    {
        public DateTime? LastDatabaseBackupUtc { get; set; }
        public string LastDatabaseBackupPath { get; set; }
        public bool AutoCapitalizeTitle { get; set; } = true;
        public string GridFontSize { get; set; } = "Medium"; // Small/Medium/Large
        public string TitleFontSize { get; set; } = "Medium";
        public int DefaultPageSize { get; set; } = 250;
        public string EditorFontSize { get; set; } = "Medium";
        public string AccentColor { get; set; } = "#3B82F6";
        public int GridRowHeight { get; set; } = 32;

        // Favorites column visibility
        public bool ColVisible_RowNumber { get; set; } = true;
        public bool ColVisible_CategoryId { get; set; } = false;
        public bool ColVisible_Title { get; set; } = true;
        public bool ColVisible_Price { get; set; } = true;
        public bool ColVisible_Quantity { get; set; } = true;
        public bool ColVisible_Status { get; set; } = true;
        public bool ColVisible_QuantityToList { get; set; } = true;
        public bool ColVisible_ConditionName { get; set; } = true;
        public bool ColVisible_ListingType { get; set; } = true;
        public bool ColVisible_ListingDuration { get; set; } = true;
        public bool ColVisible_Sku { get; set; } = true;
        public bool ColVisible_ListingId { get; set; } = true;
        public bool ColVisible_EbayItemId { get; set; } = true;
        public bool ColVisible_CategoryName { get; set; } = true;
        public bool ColVisible_StoreCategoryName { get; set; } = true;
        public bool ColVisible_BestOfferEnabled { get; set; } = true;
        public bool ColVisible_AutoAcceptPercent { get; set; } = false;
        public bool ColVisible_AutoRejectPercent { get; set; } = false;
        public bool ColVisible_ShippingPolicyName { get; set; } = true;
        public bool ColVisible_PaymentPolicyName { get; set; } = true;
        public bool ColVisible_ReturnPolicyName { get; set; } = true;
        public bool ColVisible_Country { get; set; } = false;
        public bool ColVisible_PostalCode { get; set; } = false;
        public bool ColVisible_ItemLocation { get; set; } = false;
        public bool ColVisible_ItemLocationCity { get; set; } = false;
        public bool ColVisible_ItemLocationState { get; set; } = false;
        public bool ColVisible_Currency { get; set; } = false;
        public bool ColVisible_BuyItNowPrice { get; set; } = false;
        public bool ColVisible_ReservePrice { get; set; } = false;
        public bool ColVisible_IsSynced { get; set; } = true;
        public bool ColVisible_PhotoCount { get; set; } = true;
        public bool ColVisible_ScheduledAt { get; set; } = true;
        public bool ColVisible_CreatedAt { get; set; } = true;
        public bool ColVisible_UpdatedAt { get; set; } = true;

        // Listing Editor section visibility
        public bool ShowSKU { get; set; } = true;
        public bool ShowPrice { get; set; } = true;
        public bool ShowQuantity { get; set; } = true;
        public bool ShowCondition { get; set; } = true;
        public bool ShowLotSize { get; set; } = true;
        public bool ShowDuration { get; set; } = true;
        public bool ShowScheduled { get; set; } = true;
        public bool ShowShipping { get; set; } = true;
        public bool ShowPayment { get; set; } = true;
        public bool ShowReturns { get; set; } = true;
        public bool ShowWeight { get; set; } = true;
        public bool ShowDimensions { get; set; } = true;
        public bool ShowItemLocation { get; set; } = true;
        public bool ShowCategory { get; set; } = true;
        public bool ShowStoreCategory { get; set; } = true;
        public bool ShowDescription { get; set; } = true;
        public bool ShowPictures { get; set; } = true;
        public bool ShowNotes { get; set; } = true;
        /// <summary>
        /// VAT is the only editor section hidden by default.
        /// </summary>
        public bool ShowVAT { get; set; } = false;
    }

    public class SettingsService
    {
        private static SettingsService _instance;
        /// <summary>
        /// Created lazily on first access; the private constructor leaves this as the only way to
        /// get an instance.
        /// </summary>
        public static SettingsService Instance => _instance ?? (_instance = new SettingsService());
        /// <summary>
        /// Null until the first load or save; once set, the file is not read again for the rest of
        /// the process.
        /// </summary>
        private AppPreferences _cache;

        public event Action<AppPreferences> PreferencesChanged;

        private SettingsService() { }

        public AppPreferences LoadPreferences()
        {
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(PrefsFile))
                {
                    var json = File.ReadAllText(PrefsFile);
                    // A file holding nothing or just null deserializes to null and falls back to
                    // defaults; a malformed file throws, and the catch below also yields defaults,
                    // which are then cached.
                    _cache = JsonConvert.DeserializeObject<AppPreferences>(json) ?? new AppPreferences();
                }
                else
                    _cache = new AppPreferences();
            }
            catch { _cache = new AppPreferences(); }
            return _cache;
        }

        public void SavePreferences(AppPreferences prefs)
        {
            // The cache is set before writing, so if the write fails the new values still apply
            // for the session and listeners are still notified.
            _cache = prefs;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile));
                File.WriteAllText(PrefsFile, JsonConvert.SerializeObject(prefs, Formatting.Indented));
            }
            catch (Exception) { /* non-critical */ }

            // Listeners receive the cached instance itself, the same object LoadPreferences
            // returns.
            PreferencesChanged?.Invoke(_cache);
        }

        // Font size helpers

        public double GetGridFontSizeValue()
        {
            // Any value other than Small or Large, including null or a misspelling, maps to 13.
            switch (LoadPreferences().GridFontSize)
            {
                case "Small": return 11;
                case "Large": return 15;
                default: return 13; // Medium
            }
        }

        public double GetEditorFontSizeValue()
        {
            switch (LoadPreferences().EditorFontSize)
            {
                case "Small": return 11;
                case "Large": return 15;
                default: return 13;
            }
        }

        /// <summary>
        /// Title text follows the editor font size setting.
        /// </summary>
        public double GetTitleFontSizeValue() => GetEditorFontSizeValue();

        // Title capitalisation

        /// <summary>Capitalises the first letter of each word only when AutoCapitalizeTitle is enabled.</summary>
        public string ApplyTitleCasing(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            if (!LoadPreferences().AutoCapitalizeTitle) return input;

            // Splitting on single spaces keeps empty entries for runs of spaces, so the join
            // restores the original spacing; tabs aren't word breaks. Example: 'red  wool hat'
            // becomes 'Red  Wool Hat'.
            var words = input.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length == 0) continue;
                // Only a lower-case first letter changes and the rest of the word is untouched, so
                // 'iPhone' becomes 'IPhone' and 'USB' stays 'USB'; ToUpper uses the current
                // culture.
                if (char.IsLower(words[i][0]))
                    words[i] = char.ToUpper(words[i][0]) + (words[i].Length > 1 ? words[i].Substring(1) : "");
            }
            return string.Join(" ", words);
        }

                /// <summary>
                /// Resolves to Calrator\preferences.json under the current user's ApplicationData
                /// folder, fixed once per process.
                /// </summary>
                private static readonly string PrefsFile = System.IO.Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData),
            "Calrator", "preferences.json");
    }
}
