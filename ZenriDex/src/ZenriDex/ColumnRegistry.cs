/*
 * Defines the default column set for a listings grid as a list of the nested GridColumnDef
 * entries. Each entry pairs a header caption with a Binding property name, a SearchField name, a
 * default and a minimum width, and an optional format string. All builds a new list on every read,
 * so a caller can change Width or Visible on its copy without affecting other callers or later
 * reads. SearchField is not derived from Binding: it is null for "#" and "Photos" and differs in
 * case for the two id columns.
 */
using System.Collections.Generic;

namespace ZenriDex
{
    public static class ColumnRegistry
    {
        /// <summary>
        /// This nested type is distinct from ZenriDex.GridColumnDef; it alone has MinWidth, and All
        /// returns this one.
        /// </summary>
        public class GridColumnDef
        {
            /// <summary>
            /// Caption text shown for the column.
            /// </summary>
            public string Header { get; set; }
            /// <summary>
            /// Name of the row property the column displays, such as "RowNumber" or "EbayItemId".
            /// </summary>
            public string Binding { get; set; }
            /// <summary>
            /// Held separately from Binding: "ListingId" is searched as "ListingID" and
            /// "CategoryId" as "CategoryID", and the "#" and "Photos" entries leave it null.
            /// </summary>
            public string SearchField { get; set; }
            /// <summary>
            /// Default width; across All it is never below MinWidth, e.g. Title 600 against 60, and
            /// "#" 45 against 45.
            /// </summary>
            public double Width { get; set; }
            public double MinWidth { get; set; }
            /// <summary>
            /// Only Price sets this, to "C2", the .NET currency format with two decimals; 12.5
            /// shows as "$12.50" under en-US and follows the current culture elsewhere.
            /// </summary>
            public string Format { get; set; }
            /// <summary>
            /// No entry in All sets this, so every column starts visible.
            /// </summary>
            public bool Visible { get; set; } = true;
        }

        /// <summary>
        /// Expression-bodied, so each read allocates a fresh list of 34 new entries; callers that
        /// read it repeatedly get separate copies.
        /// </summary>
        public static List<GridColumnDef> All => new List<GridColumnDef>
        {
            new GridColumnDef { Header="#",            Binding="RowNumber",             SearchField=null,               Width=45,  MinWidth=45  },
            new GridColumnDef { Header="Title",        Binding="Title",                 SearchField="Title",            Width=600, MinWidth=60  },
            new GridColumnDef { Header="Price",        Binding="Price",                 SearchField="Price",            Width=80,  MinWidth=60,  Format="C2" },
            new GridColumnDef { Header="Quantity",     Binding="Quantity",              SearchField="Quantity",         Width=70,  MinWidth=50  },
            new GridColumnDef { Header="Status",       Binding="Status",                SearchField="Status",           Width=90,  MinWidth=70  },
            new GridColumnDef { Header="Quantity To List", Binding="QuantityToList",    SearchField="QuantityToList",   Width=110, MinWidth=80  },
            new GridColumnDef { Header="Condition",    Binding="ConditionName",         SearchField="ConditionName",    Width=120, MinWidth=80  },
            new GridColumnDef { Header="Listing Type", Binding="ListingType",           SearchField="ListingType",      Width=120, MinWidth=80  },
            new GridColumnDef { Header="Duration",     Binding="ListingDuration",       SearchField="ListingDuration",  Width=80,  MinWidth=60  },
            new GridColumnDef { Header="SKU",          Binding="Sku",                   SearchField="Sku",              Width=110, MinWidth=60  },
            new GridColumnDef { Header="Listing ID",   Binding="ListingId",             SearchField="ListingID",        Width=90,  MinWidth=70  },
            new GridColumnDef { Header="eBay Item ID", Binding="EbayItemId",            SearchField="EbayItemId",       Width=130, MinWidth=80  },
            new GridColumnDef { Header="Category",     Binding="CategoryName",          SearchField="CategoryName",     Width=130, MinWidth=80  },
            new GridColumnDef { Header="Category ID",  Binding="CategoryId",            SearchField="CategoryID",       Width=100, MinWidth=70  },
            new GridColumnDef { Header="Store Category",Binding="StoreCategoryName",    SearchField="StoreCategoryName",Width=130, MinWidth=80  },
            new GridColumnDef { Header="Best Offer",   Binding="BestOfferEnabled",      SearchField="BestOfferEnabled", Width=90,  MinWidth=60  },
            new GridColumnDef { Header="Auto Accept %",Binding="AutoAcceptPercent",     SearchField="AutoAcceptPercent",Width=100, MinWidth=70  },
            new GridColumnDef { Header="Auto Reject %",Binding="AutoRejectPercent",     SearchField="AutoRejectPercent",Width=100, MinWidth=70  },
            new GridColumnDef { Header="Shipping Policy",Binding="ShippingPolicyName",  SearchField="ShippingPolicyName",Width=140,MinWidth=80  },
            new GridColumnDef { Header="Payment Policy", Binding="PaymentPolicyName",   SearchField="PaymentPolicyName", Width=140,MinWidth=80  },
            new GridColumnDef { Header="Return Policy",  Binding="ReturnPolicyName",    SearchField="ReturnPolicyName",  Width=140,MinWidth=80  },
            new GridColumnDef { Header="Country",      Binding="Country",               SearchField="Country",          Width=80,  MinWidth=55  },
            new GridColumnDef { Header="Postal Code",  Binding="PostalCode",            SearchField="PostalCode",       Width=100, MinWidth=70  },
            new GridColumnDef { Header="Item Location",Binding="ItemLocation",          SearchField="ItemLocation",     Width=120, MinWidth=80  },
            new GridColumnDef { Header="City",         Binding="ItemLocationCity",      SearchField="ItemLocationCity", Width=100, MinWidth=70  },
            new GridColumnDef { Header="State",        Binding="ItemLocationState",     SearchField="ItemLocationState",Width=80,  MinWidth=55  },
            new GridColumnDef { Header="Currency",     Binding="Currency",              SearchField="Currency",         Width=80,  MinWidth=55  },
            new GridColumnDef { Header="Buy It Now",   Binding="BuyItNowPrice",         SearchField="BuyItNowPrice",    Width=100, MinWidth=70  },
            new GridColumnDef { Header="Reserve Price",Binding="ReservePrice",          SearchField="ReservePrice",     Width=100, MinWidth=70  },
            new GridColumnDef { Header="Is Synced",    Binding="IsSynced",              SearchField="IsSynced",         Width=80,  MinWidth=55  },
            new GridColumnDef { Header="Photos",       Binding="PhotoCount",            SearchField=null,               Width=70,  MinWidth=50  },
            new GridColumnDef { Header="Scheduled",    Binding="ScheduledAt",           SearchField="ScheduledAt",      Width=140, MinWidth=100 },
            new GridColumnDef { Header="Created On",   Binding="CreatedAt",             SearchField="CreatedAt",        Width=140, MinWidth=100 },
            new GridColumnDef { Header="Updated On",   Binding="UpdatedAt",             SearchField="UpdatedAt",        Width=140, MinWidth=100 },
        };
    }
}
