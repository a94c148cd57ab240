/*
 * Holds three kinds of eBay business policy (shipping/fulfillment, payment and return) as flat,
 * editable properties, and converts each to and from a raw JSON string. Each class pairs a static
 * FromRawJSON, which reads a string with Newtonsoft's JObject, with an instance ToRawJSON, which
 * builds compact JSON under the same field names. When reading, a missing field falls back to the
 * same value the property starts with, and any parse error is swallowed, so a bad string yields a
 * default or partly filled object rather than an exception. The shipping model does the most
 * reshaping: weight is split into pounds and ounces, and the shippingOptions array is split into
 * domestic and international service lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    // ==========================================
    // 1. SHIPPING (FULFILLMENT)
    // ==========================================
    public class ShippingDetails
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Starts at 1 day, and FromRawJSON uses the same 1 when handlingTime.value is absent.
        /// </summary>
        public int HandlingTimeDays { get; set; } = 1;

        // Domestic
        public string DomesticCostType { get; set; } = "FLAT_RATE";
        /// <summary>
        /// Written as handlingCost only when above zero; reading back a missing handlingCost gives
        /// 0, so a zero charge round-trips unchanged.
        /// </summary>
        public decimal DomesticHandlingCharge { get; set; }
        public List<ShippingServiceEntry> DomesticServices { get; set; } = new List<ShippingServiceEntry>();

        // International
        public bool IntlEnabled { get; set; }
        public string InternationalCostType { get; set; } = "FLAT_RATE";
        public decimal InternationalHandlingCharge { get; set; }
        /// <summary>
        /// Holds bare region names: FromRawJSON accepts either objects with regionName or plain
        /// strings, and ToRawJSON always writes plain strings.
        /// </summary>
        public List<string> IncludeRegions { get; set; } = new List<string>();
        public List<string> ExcludeRegions { get; set; } = new List<string>();
        public List<ShippingServiceEntry> InternationalServices { get; set; } = new List<ShippingServiceEntry>();

        // Packaging
        public string PackageType { get; set; } = "PACKAGE_THICK_ENVELOPE";
        /// <summary>
        /// The single pound weight in the JSON is kept as whole pounds plus leftover ounces, so
        /// 1.25 lb reads as WeightLbs 1 and WeightOz 4.0.
        /// </summary>
        public decimal WeightLbs { get; set; }
        public decimal WeightOz { get; set; }
        public decimal DimLength { get; set; }
        public decimal DimWidth { get; set; }
        public decimal DimHeight { get; set; }

        /// <summary>
        /// Returns a fresh object with defaults for null or whitespace input. Otherwise it fills
        /// fields in document order, and anything left unread keeps its default.
        /// </summary>
        public static ShippingDetails FromRawJSON(string rawJson)
        {
            var details = new ShippingDetails();
            if (string.IsNullOrWhiteSpace(rawJson)) return details;

            try
            {
                var root = JObject.Parse(rawJson);
                details.Name = root["name"]?.Value<string>() ?? "";
                details.Description = root["description"]?.Value<string>() ?? "";
                // Only the numeric value is read; the unit is ignored here, and ToRawJSON always
                // writes DAY.
                details.HandlingTimeDays = root["handlingTime"]?["value"]?.Value<int>() ?? 1;

                var wsJ = root["packageWeightAndSize"];
                if (wsJ != null)
                {
                    details.PackageType = wsJ["packageType"]?.Value<string>() ?? "PACKAGE_THICK_ENVELOPE";
                    var totalLbs = wsJ["weight"]?["value"]?.Value<decimal>() ?? 0m;
                    // Decompose into lbs + oz (1 lb = 16 oz)
                    details.WeightLbs = Math.Floor(totalLbs);
                    // The fractional pound times 16, rounded to one decimal: 2.3 lb gives 2 lb and
                    // 0.3 × 16 = 4.8 oz.
                    details.WeightOz = Math.Round((totalLbs - details.WeightLbs) * 16m, 1);
                    var dimJ = wsJ["dimensions"];
                    if (dimJ != null)
                    {
                        details.DimLength = dimJ["length"]?.Value<decimal>() ?? 0m;
                        details.DimWidth = dimJ["width"]?.Value<decimal>() ?? 0m;
                        details.DimHeight = dimJ["height"]?.Value<decimal>() ?? 0m;
                    }
                }

                // Without a shippingOptions array, only name, description, handling time and
                // package data are filled, and both service lists stay empty.
                var options = root["shippingOptions"] as JArray;
                if (options == null) return details;

                foreach (var opt in options)
                {
                    var type = opt["optionType"]?.Value<string>();
                    // Any option type other than DOMESTIC, including a missing one, is handled as
                    // international and turns IntlEnabled on.
                    bool isDom = type == "DOMESTIC";

                    if (isDom)
                    {
                        // With several options of one kind, the later one's cost type and handling
                        // charge overwrite the earlier, while services from all of them accumulate
                        // in one list.
                        details.DomesticCostType = opt["costType"]?.Value<string>() ?? "FLAT_RATE";
                        details.DomesticHandlingCharge = opt["handlingCost"]?["value"]?.Value<decimal>() ?? 0m;
                    }
                    else
                    {
                        details.IntlEnabled = true;
                        details.InternationalCostType = opt["costType"]?.Value<string>() ?? "FLAT_RATE";
                        details.InternationalHandlingCharge = opt["handlingCost"]?["value"]?.Value<decimal>() ?? 0m;

                        var incArr = opt["shipToLocations"]?["regionIncluded"] as JArray;
                        var excArr = opt["shipToLocations"]?["regionExcluded"] as JArray;

                        if (incArr != null)
                            foreach (var item in incArr)
                            {
                                // An object's regionName is used when present; otherwise the token
                                // is read as a string. Null or empty names are skipped.
                                string region = (item as JObject)?["regionName"]?.Value<string>() ?? item.Value<string>();
                                if (!string.IsNullOrEmpty(region)) details.IncludeRegions.Add(region);
                            }

                        if (excArr != null)
                            foreach (var item in excArr)
                            {
                                string region = (item as JObject)?["regionName"]?.Value<string>() ?? item.Value<string>();
                                if (!string.IsNullOrEmpty(region)) details.ExcludeRegions.Add(region);
                            }
                    }

                    var svcs = opt["shippingServices"] as JArray;
                    if (svcs != null)
                    {
                        foreach (var svc in svcs)
                        {
                            // Missing service fields become an empty code, sort order 1, not free,
                            // and zero costs. The entry goes to whichever list the enclosing
                            // option chose.
                            var entry = new ShippingServiceEntry
                            {
                                ServiceCode = svc["shippingServiceCode"]?.Value<string>() ?? "",
                                SortOrder = svc["sortOrder"]?.Value<int>() ?? 1,
                                FreeShipping = svc["freeShipping"]?.Value<bool>() ?? false,
                                ShippingCost = svc["shippingCost"]?["value"]?.Value<decimal>() ?? 0m,
                                AdditionalCost = svc["additionalShippingCost"]?["value"]?.Value<decimal>() ?? 0m
                            };
                            if (isDom) details.DomesticServices.Add(entry);
                            else details.InternationalServices.Add(entry);
                        }
                    }
                }
            }
            catch { }

            // After a swallowed exception, fields set before the failure keep their parsed values
            // and the rest stay at defaults.
            return details;
        }

        /// <summary>
        /// Builds the policy JSON from the properties. The shippingOptions array starts empty and
        /// gets at most one DOMESTIC and one INTERNATIONAL option.
        /// </summary>
        public string ToRawJSON()
        {
            var root = new JObject
            {
                ["name"] = Name,
                ["description"] = Description,
                ["handlingTime"] = new JObject { ["value"] = HandlingTimeDays, ["unit"] = "DAY" },
                ["shippingOptions"] = new JArray()
            };

            // The package block is written only when pounds, ounces or length is positive; width
            // or height alone does not trigger it.
            if (WeightLbs > 0 || WeightOz > 0 || DimLength > 0)
            {
                // Recombines the two weight parts, so 1 lb 4 oz gives 1.25, written as the
                // invariant string "1.2500". Dimensions, by contrast, are written as plain numbers
                // in inches.
                decimal totalLbs = WeightLbs + (WeightOz / 16m);
                root["packageWeightAndSize"] = new JObject
                {
                    ["packageType"] = PackageType,
                    ["weight"] = new JObject
                    {
                        ["value"] = totalLbs.ToString("F4", CultureInfo.InvariantCulture),
                        ["unit"] = "POUND"
                    },
                    ["dimensions"] = new JObject
                    {
                        ["length"] = DimLength,
                        ["width"] = DimWidth,
                        ["height"] = DimHeight,
                        ["unit"] = "INCH"
                    }
                };
            }

            var domSvcs = new JArray();
            foreach (var svc in DomesticServices)
            {
                // Services with an empty code are dropped. If every domestic entry is dropped, no
                // DOMESTIC option is written at all.
                if (!string.IsNullOrEmpty(svc.ServiceCode))
                {
                    domSvcs.Add(new JObject
                    {
                        ["shippingServiceCode"] = svc.ServiceCode,
                        ["sortOrder"] = svc.SortOrder,
                        ["freeShipping"] = svc.FreeShipping,
                        ["shippingCost"] = new JObject { ["value"] = svc.ShippingCost.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" },
                        ["additionalShippingCost"] = new JObject { ["value"] = svc.AdditionalCost.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" }
                    });
                }
            }

            if (domSvcs.Count > 0)
            {
                var domOpt = new JObject
                {
                    ["optionType"] = "DOMESTIC",
                    ["costType"] = DomesticCostType,
                    ["shippingServices"] = domSvcs
                };
                // The handlingCost key is left out entirely when the charge is zero or negative.
                if (DomesticHandlingCharge > 0)
                    domOpt["handlingCost"] = new JObject { ["value"] = DomesticHandlingCharge.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" };

                ((JArray)root["shippingOptions"]).Add(domOpt);
            }

            // When IntlEnabled is false, InternationalServices and the region lists are not
            // written, whatever they contain.
            if (IntlEnabled)
            {
                var intlSvcs = new JArray();
                foreach (var svc in InternationalServices)
                {
                    if (!string.IsNullOrEmpty(svc.ServiceCode))
                    {
                        // Unlike the domestic entries, this object has no freeShipping key, so an
                        // international entry's FreeShipping value does not appear in the output.
                        intlSvcs.Add(new JObject
                        {
                            ["shippingServiceCode"] = svc.ServiceCode,
                            ["sortOrder"] = svc.SortOrder,
                            ["shippingCost"] = new JObject { ["value"] = svc.ShippingCost.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" },
                            ["additionalShippingCost"] = new JObject { ["value"] = svc.AdditionalCost.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" }
                        });
                    }
                }

                // The option is written only when at least one entry with a non-empty code is
                // present, so no regions are sent without services.
                if (intlSvcs.Count > 0)
                {
                    var intlOpt = new JObject
                    {
                        ["optionType"] = "INTERNATIONAL",
                        ["costType"] = InternationalCostType,
                        ["shippingServices"] = intlSvcs
                    };
                    if (InternationalHandlingCharge > 0)
                        intlOpt["handlingCost"] = new JObject { ["value"] = InternationalHandlingCharge.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" };

                    // A null region list is written as an empty array, and each region is written
                    // as a bare string, a form that FromRawJSON reads back.
                    intlOpt["shipToLocations"] = new JObject
                    {
                        ["regionIncluded"] = JArray.FromObject(IncludeRegions ?? new List<string>()),
                        ["regionExcluded"] = JArray.FromObject(ExcludeRegions ?? new List<string>())
                    };

                    ((JArray)root["shippingOptions"]).Add(intlOpt);
                }
            }

            // Formatting.None gives a single-line string with no indentation.
            return root.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// One row of a shipping option. FromRawJSON fills it from a shippingServices item, and the
    /// costs are always written as two-decimal USD strings.
    /// </summary>
    public class ShippingServiceEntry
    {
        public string ServiceCode { get; set; } = "";
        /// <summary>
        /// Matches the sortOrder default that FromRawJSON uses when the key is absent.
        /// </summary>
        public int SortOrder { get; set; } = 1;
        public bool FreeShipping { get; set; }
        public decimal ShippingCost { get; set; }
        public decimal AdditionalCost { get; set; }
    }

    // ==========================================
    // 2. PAYMENT
    // ==========================================
    public class PaymentDetails
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool ImmediatePay { get; set; }

        /// <summary>
        /// Same pattern as the shipping reader: defaults for blank input, and a swallowed parse
        /// error leaves defaults in place.
        /// </summary>
        public static PaymentDetails FromRawJSON(string rawJson)
        {
            var d = new PaymentDetails();
            if (string.IsNullOrWhiteSpace(rawJson)) return d;

            try
            {
                var root = JObject.Parse(rawJson);
                d.Name = root["name"]?.Value<string>() ?? "";
                d.Description = root["description"]?.Value<string>() ?? "";
                // A missing immediatePay reads as false, matching the property's starting value.
                d.ImmediatePay = root["immediatePay"]?.Value<bool>() ?? false;
            }
            catch { }
            return d;
        }

        /// <summary>
        /// All three fields are always written, including empty strings and false.
        /// </summary>
        public string ToRawJSON()
        {
            var root = new JObject
            {
                ["name"] = Name,
                ["description"] = Description,
                ["immediatePay"] = ImmediatePay
            };
            return root.ToString(Formatting.None);
        }
    }

    // ==========================================
    // 3. RETURN
    // ==========================================
    public class ReturnDetails
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// These starting values are also the fallbacks FromRawJSON uses: returns accepted, 30
        /// days, money back, buyer pays return shipping.
        /// </summary>
        public bool ReturnsAccepted { get; set; } = true;
        public int ReturnWindowDays { get; set; } = 30;
        public string RefundMethod { get; set; } = "MONEY_BACK";
        public string ReturnShippingCostPayer { get; set; } = "BUYER";

        /// <summary>
        /// Reads the return policy fields; blank input or a swallowed parse error leaves the
        /// defaults listed above.
        /// </summary>
        public static ReturnDetails FromRawJSON(string rawJson)
        {
            var d = new ReturnDetails();
            if (string.IsNullOrWhiteSpace(rawJson)) return d;

            try
            {
                var root = JObject.Parse(rawJson);
                d.Name = root["name"]?.Value<string>() ?? "";
                d.Description = root["description"]?.Value<string>() ?? "";
                d.ReturnsAccepted = root["returnsAccepted"]?.Value<bool>() ?? true;
                // Only returnPeriod.value is read and any unit is ignored, while ToRawJSON always
                // writes the unit as DAY.
                d.ReturnWindowDays = root["returnPeriod"]?["value"]?.Value<int>() ?? 30;
                d.RefundMethod = root["refundMethod"]?.Value<string>() ?? "MONEY_BACK";
                d.ReturnShippingCostPayer = root["returnShippingCostPayer"]?.Value<string>() ?? "BUYER";
            }
            catch { }
            return d;
        }

        /// <summary>
        /// All fields are always written, so a round trip through FromRawJSON restores the same
        /// values.
        /// </summary>
        public string ToRawJSON()
        {
            var root = new JObject
            {
                ["name"] = Name,
                ["description"] = Description,
                ["returnsAccepted"] = ReturnsAccepted,
                ["returnPeriod"] = new JObject { ["value"] = ReturnWindowDays, ["unit"] = "DAY" },
                ["refundMethod"] = RefundMethod,
                ["returnShippingCostPayer"] = ReturnShippingCostPayer
            };
            return root.ToString(Formatting.None);
        }
    }
}
