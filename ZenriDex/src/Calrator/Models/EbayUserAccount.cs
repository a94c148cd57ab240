/*
 * Describes one eBay account of a user, builds the account context from the user and account ids,
 * and gives two display strings that fall back when names are missing.
 */
using ZenriDex;

namespace Calrator.Models
{
    /// <summary>
    /// An eBay account belonging to a user.
    /// </summary>
    public class EbayUserAccount
    {
        public int UserId { get; set; }
        public int AccountId { get; set; }
        public string EbayUserId { get; set; }
        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }

        public ZenriDex.EbayAccountContext ToContext()
            => new ZenriDex.EbayAccountContext(UserId, AccountId);

        public string Label
        {
            get
            {
                // Example: DisplayName Shop with EbayUserId shop_1 gives "Shop (shop_1)"; when not
                // connected it gives "Shop — Not Connected"; when both names are equal it gives
                // just "Shop".
                if (!IsConnected) return $"{DisplayName} — Not Connected";
                if (DisplayName != EbayUserId && !string.IsNullOrEmpty(EbayUserId))
                    return $"{DisplayName} ({EbayUserId})";
                return DisplayName;
            }
        }

        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(DisplayName))
                return DisplayName;
            return EbayUserId ?? $"Account {AccountId}";
        }
    }
}
