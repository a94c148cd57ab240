/*
 * Round-trips a shipping policy through ToRawJSON and FromRawJSON under German culture, where the
 * decimal separator is a comma. Any culture-dependent formatting or parsing of the weights or of
 * the 3.5 cost would show up as a changed or failed value.
 */
using System.Globalization;
using ZenriDex;
using Xunit;

namespace ZenriDex.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void Saved_shipping_policy_reloads_with_its_regions_weight_and_costs_under_a_comma_decimal_culture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 3.5 formats as "3,5".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var details = new ShippingDetails { WeightLbs = 2, WeightOz = 8, IntlEnabled = true };
                details.InternationalServices.Add(new ShippingServiceEntry { ServiceCode = "USPSPriorityMailInternational", ShippingCost = 3.5m });
                details.IncludeRegions.Add("Europe");
                details.ExcludeRegions.Add("Asia");

                var reloaded = ShippingDetails.FromRawJSON(details.ToRawJSON());

                Assert.Equal(2m, reloaded.WeightLbs);
                Assert.Equal(8m, reloaded.WeightOz);
                Assert.Equal(3.5m, Assert.Single(reloaded.InternationalServices).ShippingCost);
                Assert.Equal(new[] { "Europe" }, reloaded.IncludeRegions);
                Assert.Equal(new[] { "Asia" }, reloaded.ExcludeRegions);
            }
            finally
            {
                // CurrentCulture is restored even on failure so that other tests run under the
                // original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
