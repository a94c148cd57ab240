/*
 * Declares three data-only holder types with no logic of their own: a pairing record made of a
 * token and its creation, first-use, expiry and last-request times; a server session that groups a
 * token, two URLs, a state file path, a running flag and that pairing record; and a listing
 * context of user, account, policy, location and weight values.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    internal sealed class MobilePairingState
    {
        public string Token { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? FirstUsedUtc { get; set; }
        public DateTime? ExpiresUtc { get; set; }
        public DateTime? LastRequestUtc { get; set; }
    }

    internal sealed class MobileServerSession
    {
        public string Token { get; set; }
        public string Url { get; set; }
        public string CertificateSetupUrl { get; set; }
        public string StateFile { get; set; }
        public bool ServerRunning { get; set; }
        /// <summary>
        /// This is a reference to a MobilePairingState object, so the session and any other holder
        /// of the same record see the same timestamps.
        /// </summary>
        public MobilePairingState PairingState { get; set; }
    }

    internal sealed class MobileSmartListContext
    {
        public int UserId { get; set; }
        public int AccountId { get; set; }
        /// <summary>
        /// The three policy ids are nullable longs, so an unset policy stays null and is not
        /// confused with an id of zero.
        /// </summary>
        public long? ShippingPolicyId { get; set; }
        public long? PaymentPolicyId { get; set; }
        public long? ReturnPolicyId { get; set; }
        public int? ItemLocationId { get; set; }
        public int? WeightLbs { get; set; }
        public int? WeightOz { get; set; }
        public bool AutoCapitalizeTitle { get; set; }
        public DateTime CapturedUtc { get; set; }
    }
}
