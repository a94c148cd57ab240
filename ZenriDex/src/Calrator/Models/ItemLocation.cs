/*
 * Plain holder for a user's saved item location; every text field starts as an empty string rather
 * than null, and AccountID may be null.
 */
namespace Calrator.Models
{
    public class ItemLocation
    {
        public int    LocationID   { get; set; }
        public int    UserID       { get; set; }
        public int?   AccountID    { get; set; }
        public string LocationName { get; set; } = string.Empty;
        public string City         { get; set; } = string.Empty;
        public string State        { get; set; } = string.Empty;
        public string PostalCode   { get; set; } = string.Empty;
        public string Country      { get; set; } = string.Empty;
    }
}
