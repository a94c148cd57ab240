using System;
using System.Runtime.CompilerServices;

namespace Calrator.Models
{
    /// <summary>What kind of value an advanced search field expects.</summary>
    public enum SearchInputType
    {
        /// <summary>
        /// ShippingPolicy, ReturnPolicy and PaymentPolicy fill their dropdowns from saved policies,
        /// most likely through IPolicyRepository.GetPoliciesAsync with a type string.
        /// </summary>
        Text,           // free-text keyword match
        Boolean,        // yes / no checkbox
        ShippingPolicy, // dropdown populated from saved shipping policies
        ReturnPolicy,   // dropdown populated from saved return policies
        PaymentPolicy,  // dropdown populated from saved payment policies
        Numeric         // number input (price, stock, fee)
    }
}
