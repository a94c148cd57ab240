namespace ZenriDex
{
    /// <summary>
    /// Holds the identity of the eBay account a sync run is acting on.
    /// </summary>
    public sealed class EbayAccountContext
    {
        public int UserId { get; }
        public int AccountId { get; }

        public EbayAccountContext(int userId, int accountId)
        {
            UserId = userId;
            AccountId = accountId;
        }

        /// <summary>
        /// Colon-joined, e.g. user 7, account 3 gives "7:3".
        /// </summary>
        public string Key => $"{UserId}:{AccountId}";

        public override string ToString() => $"[User={UserId} Account={AccountId}]";

        public override bool Equals(object obj)
            => obj is EbayAccountContext o && UserId == o.UserId && AccountId == o.AccountId;

        /// <summary>
        /// Hash matches Equals: the same two numbers give the same hash, so contexts work as
        /// dictionary keys.
        /// </summary>
        public override int GetHashCode() => (UserId, AccountId).GetHashCode();
    }
}
