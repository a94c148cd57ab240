/*
 * Holds the outcome of one sync run, as counts plus an error text, and folds them into a single
 * display line.
 */
using System;
using System.Data.SqlClient;
using Dapper;

namespace Calrator.Services
{
    public class SyncResult
    {
        public bool   Success          { get; set; }
        public int    ItemsUpdated     { get; set; }   // existing listings updated
        public int    NewItemsInserted { get; set; }   // new listings imported
        public int    OrdersSynced     { get; set; }
        public string ErrorMessage     { get; set; }

        /// <summary>
        /// On failure, a message starting with "Sync skipped" is shown unchanged; any other message
        /// gets the "Sync failed: " prefix, and a null or empty one gives just "Sync failed."
        /// </summary>
        public string Summary => Success
            ? $"Sync complete — {ItemsUpdated} listings updated, " +
              $"{NewItemsInserted} imported, {OrdersSynced} orders synced."
            : string.IsNullOrEmpty(ErrorMessage)
                ? "Sync failed."
                : ErrorMessage.StartsWith("Sync skipped")
                    ? ErrorMessage
                    : $"Sync failed: {ErrorMessage}";
    }
}
