/*
 * Lets the user build a list of filter rows, each a field, an operator and a value, and hands them
 * back as AdvancedSearchCondition objects when Search is clicked. Each row is a ConditionViewModel
 * whose Field setter rebuilds the operator list for that field's kind, switches between a text box
 * and a combo of fixed choices, and clears the value. The constructor stores the shipping, return
 * and payment policy names in static lists shared by all rows, binds the row collection to the
 * panel and adds a first row. Search skips rows with no value unless the operator tests for null,
 * maps Yes/No to True/False and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Calrator.Models;

namespace Calrator.Views
{
    public partial class AdvancedSearchWindow : Window
    {
        /// <summary>
        /// Stays null until Search is clicked, so a caller whose dialog was cancelled or closed
        /// gets null rather than an empty list.
        /// </summary>
        public List<AdvancedSearchCondition> ResultConditions { get; private set; }

        // ── ViewModel for each row ────────────────────────────────
        public class ConditionViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// A new row starts as Title / Contains with an empty value, matching the
            /// AdvancedSearchCondition defaults.
            /// </summary>
            private string _field    = "Title";
            private string _operator = "Contains";
            private string _value    = "";

            // ── Static data injected once by the window ───────────
            internal static List<string> ShippingPolicies { get; set; } = new List<string>();
            /// <summary>
            /// These policy lists are static, so every row in every window reads the lists most
            /// recently set by a window constructor.
            /// </summary>
            internal static List<string> ReturnPolicies   { get; set; } = new List<string>();
            internal static List<string> PaymentPolicies  { get; set; } = new List<string>();

            private static readonly List<string> BoolValues     = new List<string> { "Yes", "No" };
            /// <summary>
            /// Duration choices are fixed codes, and the chosen code is passed into the condition
            /// unchanged.
            /// </summary>
            private static readonly List<string> DurationValues = new List<string>
                { "GTC", "Days_3", "Days_5", "Days_7", "Days_10", "Days_14", "Days_21", "Days_30" };

            /// <summary>
            /// Only the operators are filled here; with the default field Title they are the text
            /// operators and Operator stays Contains. The value list stays empty until Field is
            /// set.
            /// </summary>
            public ConditionViewModel()
            {
                RefreshOperators(); // populate operators on creation
            }

            // All searchable fields
            public List<string> AvailableFields { get; } = new List<string>
            {
                "Title","SubTitle","Sku","EbayItemId",
                "Price","Quantity","QuantityToList",
                "ConditionName","CategoryName","StoreCategoryName",
                "ListingType","ListingDuration",
                "ShippingPolicyName","PaymentPolicyName","ReturnPolicyName",
                "BestOfferEnabled",
                "Status","Country","PostalCode","ItemLocationCity","ItemLocationState",
                "Description",
                "WeightLbs","WeightOz",
                "Currency",
                "CreatedAt","UpdatedAt"
            };

            /// <summary>
            /// Order matters: operators are rebuilt first so Operator is valid for the new field,
            /// then the input mode and value list switch, and Value is cleared last so a choice
            /// from the old field never survives. Example: Title with Contains switched to Price
            /// gives Equal to; switched to SubTitle it keeps Contains.
            /// </summary>
            public string Field
            {
                get => _field;
                set
                {
                    _field = value;
                    OnPropertyChanged(nameof(Field));
                    RefreshOperators();
                    RefreshValues();
                    Value = string.Empty; // clear previous selection
                }
            }

            public string Operator
            {
                get => _operator;
                set { _operator = value; OnPropertyChanged(nameof(Operator)); }
            }

            public string Value
            {
                get => _value;
                set { _value = value; OnPropertyChanged(nameof(Value)); }
            }

            // Operators valid for the current field
            public ObservableCollection<string> AvailableOperators => _operators;

            /// <summary>
            /// The same collection instance is cleared and refilled, never replaced, so a bound
            /// ComboBox keeps its ItemsSource and learns of changes through collection events.
            /// </summary>
            private readonly ObservableCollection<string> _operators = new ObservableCollection<string>();

            private List<string> _availableValues = new List<string>();
            public List<string> AvailableValues
            {
                get => _availableValues;
                private set { _availableValues = value; OnPropertyChanged(nameof(AvailableValues)); }
            }

            /// <summary>
            /// These five fields are exactly the non-default cases in the RefreshValues switch;
            /// adding a combo field needs an entry in both places.
            /// </summary>
            public bool IsComboInput => Field == "BestOfferEnabled"
                                     || Field == "ShippingPolicyName"
                                     || Field == "ReturnPolicyName"
                                     || Field == "PaymentPolicyName"
                                     || Field == "ListingDuration";
            public bool IsTextInput  => !IsComboInput;

            private void RefreshOperators()
            {
                _operators.Clear();
                // Numeric fields get ordering operators but no text matching; CreatedAt and
                // UpdatedAt fall through to the text operators.
                bool isNumeric = Field == "Price" || Field == "Quantity"
                            || Field == "QuantityToList" || Field == "WeightLbs"
                            || Field == "WeightOz";
                bool isCombo = IsComboInput;

                // Every branch adds at least four operators, so the reset to _operators[0] below
                // never indexes an empty list.
                if (isCombo)
                {
                    // Combo fields: only = and != make sense
                    foreach (var op in new[] { "Equal to", "Not equal to", "Is Null", "Is Not Null" })
                        _operators.Add(op);
                }
                else if (isNumeric)
                {
                    // Numeric fields: math comparisons
                    foreach (var op in new[] { "Equal to", "Not equal to",
                                               "Greater than", "Less than",
                                               "Is Null", "Is Not Null" })
                        _operators.Add(op);
                }
                else
                {
                    // Text fields: full text comparisons
                    foreach (var op in new[] { "Contains", "Does not contain",
                                               "Equal to", "Not equal to",
                                               "Starting with", "Ending with",
                                               "Is Null", "Is Not Null" })
                        _operators.Add(op);
                }

                // Reset to first valid operator
                Operator = _operators.Contains(Operator) ? Operator : _operators[0];
            }

            /// <summary>
            /// IsComboInput and IsTextInput are computed from Field, so their notifications are
            /// raised by hand here for the view to swap input controls. Policy fields receive the
            /// static list itself, not a copy.
            /// </summary>
            private void RefreshValues()
            {
                OnPropertyChanged(nameof(IsComboInput));
                OnPropertyChanged(nameof(IsTextInput));
                AvailableValues = Field switch
                {
                    "BestOfferEnabled"    => BoolValues,
                    "ShippingPolicyName"  => ShippingPolicies,
                    "ReturnPolicyName"    => ReturnPolicies,
                    "PaymentPolicyName"   => PaymentPolicies,
                    "ListingDuration"     => DurationValues,
                    _                     => new List<string>()
                };
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // ── Fields ────────────────────────────────────────────────
        private readonly ObservableCollection<ConditionViewModel> _rows
            = new ObservableCollection<ConditionViewModel>();

        // ── Constructor ───────────────────────────────────────────
        public AdvancedSearchWindow(
            IEnumerable<string> shippingPolicies = null,
            IEnumerable<string> returnPolicies   = null,
            IEnumerable<string> paymentPolicies  = null)
        {
            InitializeComponent();

            // Inject policy data — must be set BEFORE AddRow() so RefreshValues() sees it
            ConditionViewModel.ShippingPolicies = shippingPolicies?.ToList() ?? new List<string>();
            ConditionViewModel.ReturnPolicies   = returnPolicies?.ToList()   ?? new List<string>();
            ConditionViewModel.PaymentPolicies  = paymentPolicies?.ToList()  ?? new List<string>();

            // Binding the panel to _rows makes added and removed rows appear without further code.
            ConditionsPanel.ItemsSource = _rows;
            AddRow(); // start with one empty row
        }

        // ── Events ────────────────────────────────────────────────

        private void AddFilter_Click(object sender, RoutedEventArgs e)
        {
            AddRow();
        }

        private void RemoveRow_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold its row's view model; a sender that is not a Button or
            // carries another Tag is ignored. Removing the last row is allowed and leaves Search
            // with nothing to return.
            if ((sender as Button)?.Tag is ConditionViewModel row)
                _rows.Remove(row);
        }

        // AddRow creates the ViewModel — operators/values auto-set via constructor + Field setter
        private void AddRow()
        {
            _rows.Add(new ConditionViewModel());
        }

        private void Field_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No code-behind call needed — VM.Field setter calls RefreshOperators + RefreshValues
        }

        /// <summary>
        /// Clearing and then adding means the window always shows one blank Title / Contains row
        /// after Clear.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            _rows.Clear();
            AddRow();
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            // A fresh list is built on each click, so conditions from an earlier click are not
            // kept.
            ResultConditions = new List<AdvancedSearchCondition>();
            foreach (var row in _rows)
            {
                // A blank or whitespace value drops the row unless the operator is Is Null or Is
                // Not Null, which need no value; for those, any Value is still passed through
                // trimmed.
                if (string.IsNullOrWhiteSpace(row.Value)
                    && row.Operator != "Is Null"
                    && row.Operator != "Is Not Null")
                    continue;

                // Convert display values to DB values
                string dbValue = row.Value?.Trim() ?? "";
                // Example: Yes becomes True, No becomes False, and any other text is passed
                // through unchanged.
                if (row.Field == "BestOfferEnabled")
                    dbValue = dbValue == "Yes" ? "True" : dbValue == "No" ? "False" : dbValue;

                ResultConditions.Add(new AdvancedSearchCondition
                {
                    Field    = row.Field,
                    Operator = row.Operator,
                    Value    = dbValue
                });
            }
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}
