/*
 * Holds one editable listing as a bindable row: every property setter raises PropertyChanged, and
 * most also call MarkDirty, which sets IsDirty, stamps UpdatedAt and drops IsSynced for an Active
 * listing that already has an eBay item id. Loaders set IsLoadingFromDb to true while filling the
 * row so none of this fires, then set it back; after a save, MarkClean clears IsDirty.
 * IsActiveUnsynced and PhotoCount are computed, so the setters of the values they read raise their
 * change notifications by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calrator.Models
{
    /// <summary>
    /// Loading order matters: with IsLoadingFromDb false, assigning Status "Active", an EbayItemId
    /// and IsSynced true before Title or any other dirtying property would drop IsSynced again as
    /// soon as that property is set.
    /// </summary>
    public class ListingRow : INotifyPropertyChanged
    {
        // ── Backing fields for properties that need dirty tracking ──────
        private string _ebayItemId;
        private string _title, _subtitle;
        private decimal? _price;
        private int _quantity;
        private int? _quantityToList;
        private int _rowNumber;
        private long? _categoryId;
        private string _categoryName;
        private int? _conditionId;
        private string _conditionName, _conditionDescription;
        private string _ebayCategoryId, _ebayCategoryName;
        private string _storeCategoryId, _storeCategoryName;
        private long? _shippingPolicyId, _paymentPolicyId, _returnPolicyId;
        private string _shippingPolicyName, _paymentPolicyName, _returnPolicyName;
        /// <summary>
        /// A newly constructed row is a fixed-price listing with GTC duration in USD; these
        /// defaults are assigned to the fields directly, so they never mark the row dirty.
        /// </summary>
        private string _listingType = "FixedPriceItem";
        private string _listingDuration = "GTC";
        private string _currency = "USD";
        private bool _bestOfferEnabled;
        private decimal? _autoAcceptPercent, _autoRejectPercent;
        private decimal? _buyItNowPrice, _reservePrice;
        private decimal? _bestOfferAutoAcceptPrice, _minimumBestOfferPrice;
        private string _description, _sku;
        private decimal? _packageLength, _packageWidth, _packageHeight;
        private string _sellerNotes;
        private decimal? _vatPercent;
        private int? _weightLbs, _weightOz;
        private string _country, _postalCode;
        private int? _dispatchTimeMax;
        private string _offerId;
        private string _itemSpecificsJson;
        private string _itemLocation, _itemLocationCity, _itemLocationState;
        private int? _itemLocationId;

        // Multi-photo support
        private List<Picture> _pictures = new List<Picture>();

        // Photo count used when no pictures are loaded
        private int _photos;

        private string _crossBorderTrade, _charityId;
        private decimal? _donationPercent;
        /// <summary>
        /// _isSynced is written both through IsSynced and directly by MarkDirty, so both paths
        /// raise the IsSynced and IsActiveUnsynced notifications.
        /// </summary>
        private bool _isSynced;
        private string _status;
        private string _lastError;
        private bool _isArchived;
        private DateTime? _scheduledAt;
        /// <summary>
        /// Starts at construction time and is moved forward by every MarkDirty call outside
        /// loading; a loader that wants the stored timestamp must assign UpdatedAt after the
        /// dirtying properties, or while IsLoadingFromDb is true, or MarkDirty overwrites it with
        /// the current time.
        /// </summary>
        private DateTime _updatedAt = DateTime.Now;
        private DateTime? _lastSyncedAt;

        // ── INotifyPropertyChanged ──────────────────────────────────────
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises a new event on every call with no comparison to the old value; callers pass names
        /// via nameof so renamed properties stay in step.
        /// </summary>
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // ── Set this flag to true while loading from DB to suppress dirty marking ──
        public bool IsLoadingFromDb { get; set; } = false;

        // ── Mark dirty + updated timestamp whenever a field changes ────
        private void MarkDirty() {
            // While loading, the method returns before touching IsDirty, UpdatedAt or sync state,
            // so a freshly read row looks clean and keeps its stored timestamp.
            if (IsLoadingFromDb) return; // Don't mark dirty when loading from DB
            // Set on every write, even when the new value equals the old one, since the setters
            // never compare values.
            IsDirty     = true;
            // Assigned through the UpdatedAt setter rather than the field so bound views see the
            // new timestamp.
            UpdatedAt   = DateTime.Now;
            // Mark unsynced if item was previously synced
            if (string.Equals(_status, "Active", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(_ebayItemId) && _isSynced && !IsLoadingFromDb)
            {
                // Example: Status "active", EbayItemId "12345" and IsSynced true; setting Title to
                // anything makes IsSynced false and IsActiveUnsynced true. The field is written
                // directly and both notifications are raised here because the change affects the
                // flag and the computed property alike.
                _isSynced = false;
                OnPropertyChanged(nameof(IsSynced));
                OnPropertyChanged(nameof(IsActiveUnsynced));
            }
        }

        /// <summary>
        /// Clears only IsDirty; UpdatedAt and IsSynced keep the values MarkDirty gave them. Call it
        /// once the row has been written to storage.
        /// </summary>
        public void MarkClean() => IsDirty = false;

        /// <summary>
        /// The identity and account properties here are plain auto-properties: changing them raises
        /// no notification and does not mark the row dirty.
        /// </summary>
        public long ListingId { get; set; }
        /// <summary>
        /// A new row belongs to user 1 and account 0 until a loader assigns real ids.
        /// </summary>
        public int UserID { get; set; } = 1;
        public int AccountID { get; set; } = 0;
        /// <summary>
        /// Notifies IsActiveUnsynced, which needs a non-blank id, but does not mark the row dirty
        /// or change IsSynced.
        /// </summary>
        public string EbayItemId
        {
            get => _ebayItemId;
            set { _ebayItemId = value; OnPropertyChanged(nameof(EbayItemId)); OnPropertyChanged(nameof(IsActiveUnsynced)); }
        }
        public string ApiOrigin { get; set; } = "";

        /// <summary>
        /// Title and the data properties after it share one pattern: store, notify, then MarkDirty;
        /// notifying first means bound views update even when MarkDirty returns early during
        /// loading.
        /// </summary>
        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(nameof(Title)); MarkDirty(); }
        }

        public string SubTitle
        {
            get => _subtitle;
            set { _subtitle = value; OnPropertyChanged(nameof(SubTitle)); MarkDirty(); }
        }

        public decimal? Price
        {
            get => _price;
            set { _price = value; OnPropertyChanged(nameof(Price)); MarkDirty(); }
        }

        public int Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); MarkDirty(); }
        }

        /// <summary>
        /// Kept separately from Quantity and nullable; nothing here keeps it at or below Quantity.
        /// </summary>
        public int? QuantityToList
        {
            get => _quantityToList;
            set { _quantityToList = value; OnPropertyChanged(nameof(QuantityToList)); MarkDirty(); }
        }

        /// <summary>
        /// Unlike the data properties, RowNumber notifies only when the value actually changes and
        /// never marks the row dirty, so renumbering the grid does not count as an edit.
        /// </summary>
        public int RowNumber
        {
            get => _rowNumber;
            set
            {
                if (_rowNumber != value)
                {
                    _rowNumber = value;
                    OnPropertyChanged(nameof(RowNumber));
                }
            }
        }
        public long? CategoryId
        {
            get => _categoryId;
            set { _categoryId = value; OnPropertyChanged(nameof(CategoryId)); MarkDirty(); }
        }
        public string CategoryName
        {
            get => _categoryName;
            set { _categoryName = value; OnPropertyChanged(nameof(CategoryName)); MarkDirty(); }
        }
        public int? ConditionId
        {
            get => _conditionId;
            set { _conditionId = value; OnPropertyChanged(nameof(ConditionId)); MarkDirty(); }
        }
        public string ConditionName
        {
            get => _conditionName;
            set { _conditionName = value; OnPropertyChanged(nameof(ConditionName)); MarkDirty(); }
        }
        public string ConditionDescription
        {
            get => _conditionDescription;
            set { _conditionDescription = value; OnPropertyChanged(nameof(ConditionDescription)); MarkDirty(); }
        }
        public string EbayCategoryId
        {
            get => _ebayCategoryId;
            set { _ebayCategoryId = value; OnPropertyChanged(nameof(EbayCategoryId)); MarkDirty(); }
        }
        public string EbayCategoryName
        {
            get => _ebayCategoryName;
            set { _ebayCategoryName = value; OnPropertyChanged(nameof(EbayCategoryName)); MarkDirty(); }
        }
        public string StoreCategoryId
        {
            get => _storeCategoryId;
            set { _storeCategoryId = value; OnPropertyChanged(nameof(StoreCategoryId)); MarkDirty(); }
        }
        public string StoreCategoryName
        {
            get => _storeCategoryName;
            set { _storeCategoryName = value; OnPropertyChanged(nameof(StoreCategoryName)); MarkDirty(); }
        }
        /// <summary>
        /// Each policy has an id and a display name that are set separately; changing one does not
        /// update the other, and each write marks the row dirty on its own.
        /// </summary>
        public long? ShippingPolicyId
        {
            get => _shippingPolicyId;
            set { _shippingPolicyId = value; OnPropertyChanged(nameof(ShippingPolicyId)); MarkDirty(); }
        }
        public string ShippingPolicyName
        {
            get => _shippingPolicyName;
            set { _shippingPolicyName = value; OnPropertyChanged(nameof(ShippingPolicyName)); MarkDirty(); }
        }
        public long? PaymentPolicyId
        {
            get => _paymentPolicyId;
            set { _paymentPolicyId = value; OnPropertyChanged(nameof(PaymentPolicyId)); MarkDirty(); }
        }
        public string PaymentPolicyName
        {
            get => _paymentPolicyName;
            set { _paymentPolicyName = value; OnPropertyChanged(nameof(PaymentPolicyName)); MarkDirty(); }
        }
        public long? ReturnPolicyId
        {
            get => _returnPolicyId;
            set { _returnPolicyId = value; OnPropertyChanged(nameof(ReturnPolicyId)); MarkDirty(); }
        }
        public string ReturnPolicyName
        {
            get => _returnPolicyName;
            set { _returnPolicyName = value; OnPropertyChanged(nameof(ReturnPolicyName)); MarkDirty(); }
        }
        public string ListingType
        {
            get => _listingType;
            set { _listingType = value; OnPropertyChanged(nameof(ListingType)); MarkDirty(); }
        }
        public string ListingDuration
        {
            get => _listingDuration;
            set { _listingDuration = value; OnPropertyChanged(nameof(ListingDuration)); MarkDirty(); }
        }
        public string Currency
        {
            get => _currency;
            set { _currency = value; OnPropertyChanged(nameof(Currency)); MarkDirty(); }
        }
        /// <summary>
        /// Independent of the best-offer prices and percentages; turning it off leaves those values
        /// in place.
        /// </summary>
        public bool BestOfferEnabled
        {
            get => _bestOfferEnabled;
            set { _bestOfferEnabled = value; OnPropertyChanged(nameof(BestOfferEnabled)); MarkDirty(); }
        }
        /// <summary>
        /// Stored as given; no check here ties these percentages to Price or to each other.
        /// </summary>
        public decimal? AutoAcceptPercent
        {
            get => _autoAcceptPercent;
            set { _autoAcceptPercent = value; OnPropertyChanged(nameof(AutoAcceptPercent)); MarkDirty(); }
        }
        public decimal? AutoRejectPercent
        {
            get => _autoRejectPercent;
            set { _autoRejectPercent = value; OnPropertyChanged(nameof(AutoRejectPercent)); MarkDirty(); }
        }
        public decimal? BuyItNowPrice
        {
            get => _buyItNowPrice;
            set { _buyItNowPrice = value; OnPropertyChanged(nameof(BuyItNowPrice)); MarkDirty(); }
        }
        public decimal? ReservePrice
        {
            get => _reservePrice;
            set { _reservePrice = value; OnPropertyChanged(nameof(ReservePrice)); MarkDirty(); }
        }
        public decimal? BestOfferAutoAcceptPrice
        {
            get => _bestOfferAutoAcceptPrice;
            set { _bestOfferAutoAcceptPrice = value; OnPropertyChanged(nameof(BestOfferAutoAcceptPrice)); MarkDirty(); }
        }
        public decimal? MinimumBestOfferPrice
        {
            get => _minimumBestOfferPrice;
            set { _minimumBestOfferPrice = value; OnPropertyChanged(nameof(MinimumBestOfferPrice)); MarkDirty(); }
        }
        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); MarkDirty(); }
        }
        public string Sku
        {
            get => _sku;
            set { _sku = value; OnPropertyChanged(nameof(Sku)); MarkDirty(); }
        }
        public decimal? PackageLength
        {
            get => _packageLength;
            set { _packageLength = value; OnPropertyChanged(nameof(PackageLength)); MarkDirty(); }
        }
        public decimal? PackageWidth
        {
            get => _packageWidth;
            set { _packageWidth = value; OnPropertyChanged(nameof(PackageWidth)); MarkDirty(); }
        }
        public decimal? PackageHeight
        {
            get => _packageHeight;
            set { _packageHeight = value; OnPropertyChanged(nameof(PackageHeight)); MarkDirty(); }
        }
        public string SellerNotes
        {
            get => _sellerNotes;
            set { _sellerNotes = value; OnPropertyChanged(nameof(SellerNotes)); MarkDirty(); }
        }
        public decimal? VatPercent
        {
            get => _vatPercent;
            set { _vatPercent = value; OnPropertyChanged(nameof(VatPercent)); MarkDirty(); }
        }
        /// <summary>
        /// Weight is held as separate pound and ounce parts; nothing here folds ounces of 16 or
        /// more into pounds.
        /// </summary>
        public int? WeightLbs
        {
            get => _weightLbs;
            set { _weightLbs = value; OnPropertyChanged(nameof(WeightLbs)); MarkDirty(); }
        }
        public int? WeightOz
        {
            get => _weightOz;
            set { _weightOz = value; OnPropertyChanged(nameof(WeightOz)); MarkDirty(); }
        }
        public string Country
        {
            get => _country;
            set { _country = value; OnPropertyChanged(nameof(Country)); MarkDirty(); }
        }
        public string PostalCode
        {
            get => _postalCode;
            set { _postalCode = value; OnPropertyChanged(nameof(PostalCode)); MarkDirty(); }
        }
        public int? DispatchTimeMax
        {
            get => _dispatchTimeMax;
            set { _dispatchTimeMax = value; OnPropertyChanged(nameof(DispatchTimeMax)); MarkDirty(); }
        }
        public string OfferId   // NOT marked dirty
        {
            get => _offerId;
            set { _offerId = value; OnPropertyChanged(nameof(OfferId)); }
        }
        /// <summary>
        /// Item specifics are kept as one JSON string that the row neither parses nor validates.
        /// </summary>
        public string ItemSpecificsJson
        {
            get => _itemSpecificsJson;
            set { _itemSpecificsJson = value; OnPropertyChanged(nameof(ItemSpecificsJson)); MarkDirty(); }
        }
        public string ItemLocation
        {
            get => _itemLocation;
            set { _itemLocation = value; OnPropertyChanged(nameof(ItemLocation)); MarkDirty(); }
        }
        public string ItemLocationCity
        {
            get => _itemLocationCity;
            set { _itemLocationCity = value; OnPropertyChanged(nameof(ItemLocationCity)); MarkDirty(); }
        }
        public string ItemLocationState
        {
            get => _itemLocationState;
            set { _itemLocationState = value; OnPropertyChanged(nameof(ItemLocationState)); MarkDirty(); }
        }
        /// <summary>
        /// The id and the ItemLocation, city and state strings are independent values; setting the
        /// id does not fill in the text fields.
        /// </summary>
        public int? ItemLocationId
        {
            get => _itemLocationId;
            set { _itemLocationId = value; OnPropertyChanged(nameof(ItemLocationId)); MarkDirty(); }
        }
        /// <summary>
        /// Replacing the list notifies Pictures and PhotoCount but does not mark the row dirty; a
        /// null value is stored as an empty list. Adding to or removing from the existing List
        /// raises nothing, so the grid only refreshes when the property is reassigned.
        /// </summary>
        public List<Picture> Pictures
        {
            get => _pictures;
            set
            {
                _pictures = value ?? new List<Picture>();
                OnPropertyChanged(nameof(Pictures));
                OnPropertyChanged(nameof(PhotoCount));
            }
        }
        /// <summary>
        /// Fallback count: PhotoCount returns it only while Pictures is empty. Example: Photos 5
        /// with no pictures gives 5; three pictures, one having neither LocalPath nor EbayUrl,
        /// gives 2 whatever Photos holds.
        /// </summary>
        public int Photos
        {
            get => _photos;
            set { _photos = value; OnPropertyChanged(nameof(Photos)); OnPropertyChanged(nameof(PhotoCount)); }
        }
        // Computed from pictures list — used for grid display
        public int PhotoCount => _pictures != null && _pictures.Count > 0
            ? _pictures.Count(p => !string.IsNullOrEmpty(p.LocalPath) || !string.IsNullOrEmpty(p.EbayUrl))
            : _photos;
        /// <summary>
        /// CrossBorderTrade, CharityId and DonationPercent are stored as given with no range
        /// checks; any write marks the row dirty.
        /// </summary>
        public string CrossBorderTrade
        {
            get => _crossBorderTrade;
            set { _crossBorderTrade = value; OnPropertyChanged(nameof(CrossBorderTrade)); MarkDirty(); }
        }
        public string CharityId
        {
            get => _charityId;
            set { _charityId = value; OnPropertyChanged(nameof(CharityId)); MarkDirty(); }
        }
        public decimal? DonationPercent
        {
            get => _donationPercent;
            set { _donationPercent = value; OnPropertyChanged(nameof(DonationPercent)); MarkDirty(); }
        }
        /// <summary>Has unsaved changes that need to be written to DB.</summary>
        public bool IsDirty { get; set; }

        /// <summary>Are the local changes synced to eBay?</summary>
        public bool IsSynced
        {
            // Notifies IsActiveUnsynced too but does not mark the row dirty, so a sync step can
            // set it to true without reopening the edit state.
            get => _isSynced;
            set { _isSynced = value; OnPropertyChanged(nameof(IsSynced)); OnPropertyChanged(nameof(IsActiveUnsynced)); }
        }

        /// <summary>True if listing is Active on eBay but has unsynced local changes</summary>
        public bool IsActiveUnsynced => 
            string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase) &&
            !IsSynced && 
            !string.IsNullOrWhiteSpace(EbayItemId);

        /// <summary>
        /// Status changes notify IsActiveUnsynced and are not dirtying. MarkDirty compares the
        /// status case-insensitively, so "Active" and "active" both count.
        /// </summary>
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsActiveUnsynced)); }
        }
        /// <summary>
        /// Storing an error message raises a notification but does not make the row look edited.
        /// </summary>
        public string LastError
        {
            get => _lastError;
            set { _lastError = value; OnPropertyChanged(nameof(LastError)); }
        }
        /// <summary>
        /// Archiving is treated as an edit: it marks the row dirty and, for an active synced
        /// listing, clears IsSynced.
        /// </summary>
        public bool IsArchived
        {
            get => _isArchived;
            set { _isArchived = value; OnPropertyChanged(nameof(IsArchived)); MarkDirty(); }
        }
        public DateTime? ScheduledAt
        {
            get => _scheduledAt;
            set { _scheduledAt = value; OnPropertyChanged(nameof(ScheduledAt)); MarkDirty(); }
        }
        /// <summary>
        /// Stamped at construction and overwritten by a loader; changing it raises no notification.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Notifies but does not call MarkDirty; doing so would recurse, since MarkDirty assigns
        /// UpdatedAt.
        /// </summary>
        public DateTime UpdatedAt
        {
            get => _updatedAt;
            set { _updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); }
        }
        /// <summary>
        /// Recording a sync time raises a notification but does not count as an edit.
        /// </summary>
        public DateTime? LastSyncedAt
        {
            get => _lastSyncedAt;
            set { _lastSyncedAt = value; OnPropertyChanged(nameof(LastSyncedAt)); }
        }

        /// <summary>Raw JSON from eBay.</summary>
        public string RawJSON { get; set; }
     }
}
