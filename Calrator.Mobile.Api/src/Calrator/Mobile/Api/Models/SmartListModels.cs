/*
 * Plain mutable data classes with no behaviour beyond one computed label. The public classes
 * describe an account choice, an analysis of an item with its specifics and a confidence value,
 * and the result of creating a listing. The internal classes hold categories, policies, locations,
 * conditions, specific definitions and their values, the defaults picked for a listing, and a
 * per-user session snapshot. String properties start as empty strings and lists start empty, so
 * reading them needs no null check unless the property is declared nullable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calrator.Mobile.Api.Models;

public sealed class AccountOption
{
    public int UserId { get; set; }
    public int AccountId { get; set; }
    public string UserDisplayName { get; set; } = "";
    public string AccountDisplayName { get; set; } = "";
    public string EbayUserId { get; set; } = "";
    /// <summary>
    /// Picks the first non-blank of AccountDisplayName and EbayUserId, where whitespace-only counts
    /// as blank. Otherwise it falls back to the id, so blank names with AccountId 42 give "Account
    /// 42".
    /// </summary>
    public string Label =>
        !string.IsNullOrWhiteSpace(AccountDisplayName) ? AccountDisplayName :
        !string.IsNullOrWhiteSpace(EbayUserId) ? EbayUserId :
        $"Account {AccountId}";
}

public sealed class SmartListSpecific
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class SmartListAnalysis
{
    public string Title { get; set; } = "";
    public string Item { get; set; } = "";
    public string Category { get; set; } = "";
    public string StoreCategorySuggestion { get; set; } = "";
    public string Publication { get; set; } = "";
    public string Date { get; set; } = "";
    public string Subject { get; set; } = "";
    public string VisibleText { get; set; } = "";
    public string Description { get; set; } = "";
    public string ConditionSuggestion { get; set; } = "";
    public string ConditionNotes { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so callers can add specifics or loop over them without checking for
    /// null.
    /// </summary>
    public List<SmartListSpecific> ItemSpecifics { get; set; } = new();
    /// <summary>
    /// No range is enforced on this value here.
    /// </summary>
    public double Confidence { get; set; }
    public string ReviewNotes { get; set; } = "";
    /// <summary>
    /// These category fields are nullable, unlike the other strings, so a missing category reads as
    /// null rather than as an empty string.
    /// </summary>
    public string? EbayCategoryId { get; set; }
    public string? EbayCategoryName { get; set; }
    public string? EbayCategoryPath { get; set; }
}

public sealed class CreateWipResult
{
    public long ListingId { get; set; }
    public int PhotoCount { get; set; }
    public string Title { get; set; } = "";
    public string? EbayCategoryId { get; set; }
    public string? EbayCategoryName { get; set; }
}

internal sealed class EbayCategoryRow
{
    public string CategoryId { get; set; } = "";
    public string CategoryName { get; set; } = "";
    /// <summary>
    /// Nullable, and no parent-child rule is checked in this class.
    /// </summary>
    public string? ParentId { get; set; }
    public bool IsLeaf { get; set; }
}

internal sealed class MobilePolicyRow
{
    public long PolicyId { get; set; }
    public string PolicyType { get; set; } = "";
    public string Name { get; set; } = "";
}

internal sealed class MobileLocationRow
{
    public int LocationId { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    public string LocationName { get; set; } = "";
}

internal sealed class MobileResolvedDefaults
{
    /// <summary>
    /// Each policy has an id and a name as separate nullables, and nothing here keeps the pair
    /// consistent.
    /// </summary>
    public long? ShippingPolicyId { get; set; }
    public string? ShippingPolicyName { get; set; }
    public long? PaymentPolicyId { get; set; }
    public string? PaymentPolicyName { get; set; }
    public long? ReturnPolicyId { get; set; }
    public string? ReturnPolicyName { get; set; }

    public int? ItemLocationId { get; set; }
    /// <summary>
    /// Weight is held as two separate integers, and nothing here carries extra ounces over into
    /// pounds.
    /// </summary>
    public int? WeightLbs { get; set; }
    public int? WeightOz { get; set; }

    public string? ItemLocation { get; set; }
    public string? ItemLocationCity { get; set; }
    public string? ItemLocationState { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
}

internal sealed class MobileConditionRow
{
    public int ConditionId { get; set; }
    public string ConditionName { get; set; } = "";
}

internal sealed class MobileSpecificDefinitionRow
{
    public long CategoryId { get; set; }
    public string Name { get; set; } = "";
    public bool Required { get; set; }
    public bool IsFreeText { get; set; }
    public int MinValues { get; set; }
    public int MaxValues { get; set; }
}

internal sealed class MobileSpecificValueRow
{
    public long CategoryId { get; set; }
    public string SpecificName { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// Only holds the number; no ordering is applied by this class.
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// Has the same fields as MobileSpecificDefinitionRow, plus a RecommendedValues list that starts
/// empty.
/// </summary>
internal sealed class MobileSpecificDefinition
{
    public long CategoryId { get; set; }
    public string Name { get; set; } = "";
    public bool Required { get; set; }
    public bool IsFreeText { get; set; }
    public int MinValues { get; set; }
    public int MaxValues { get; set; }
    public List<string> RecommendedValues { get; set; } = new();
}

/// <summary>
/// Keeps the selected policy, location and weight ids without their names, together with a
/// title-capitalisation flag and a capture time.
/// </summary>
internal sealed class MobileSmartListSessionContext
{
    public int UserId { get; set; }
    public int AccountId { get; set; }
    public long? ShippingPolicyId { get; set; }
    public long? PaymentPolicyId { get; set; }
    public long? ReturnPolicyId { get; set; }
    public int? ItemLocationId { get; set; }
    public int? WeightLbs { get; set; }
    public int? WeightOz { get; set; }
    public bool AutoCapitalizeTitle { get; set; }
    public DateTime CapturedUtc { get; set; }
}
