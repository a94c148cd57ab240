namespace ZenriDex
{
    /// <summary>
    /// The eBay application keys, kept in one place. AppID is the OAuth client id and CertId the
    /// client secret; RuName is the redirect name eBay's consent page returns to. The values are
    /// placeholders until the app's own keys are filled in.
    /// </summary>
    public static class EbayConstants
    {
        public const string AppID  = "YOUR_EBAY_APP_ID";
        public const string DevID  = "YOUR_EBAY_DEV_ID";
        public const string CertId = "YOUR_EBAY_CERT_ID";
        public const string RuName = "YOUR_EBAY_RU_NAME";

        /// <summary>0 = US marketplace.</summary>
        public const string SiteID = "0";
    }
}
