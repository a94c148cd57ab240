namespace Calrator.Models
{
    /// <summary>
    /// An eBay business policy (shipping, payment or return) stored in dbo.BusinessPolicies.
    /// </summary>
    public class Policy
    {
        /// <summary>eBay policy id (BusinessPolicies.PolicyID).</summary>
        public long   Id          { get; set; }
        public string Name        { get; set; }
        /// <summary>Policy kind, e.g. "Shipping", "Payment" or "Return" (PolicyType).</summary>
        public string Type        { get; set; }
        public string Description { get; set; }
        /// <summary>The policy as eBay returned it, kept as JSON text.</summary>
        public string RawJSON     { get; set; }

        // Lists bound straight to policies show the policy name.
        public override string ToString() => Name;
    }
}
