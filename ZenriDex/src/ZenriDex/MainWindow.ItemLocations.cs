/*
 * Fills the item-location combo box with the current account's saved locations and keeps a lookup
 * of each location's address parts by ID. On first use it also attaches the combo's handlers;
 * later opening of the drop-down reloads it when another part of the window has set the
 * needs-refresh flag. Rows are read from the database off the UI thread, then the combo and lookup
 * are rebuilt together so they stay in step.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Calrator.Helpers;
using Calrator.Models;
using Calrator.Services;
using ZenriDex.Controls;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        // ══════════════════════════════════════════════
        //  Location
        // ══════════════════════════════════════════════

        private async Task LoadItemLocationDropdown(bool forceRefresh = false)
        {
            if (!_locationDropdownInitialized)
            {
                // Set before subscribing so the forced reload below, which calls back into this
                // method, never attaches the handlers a second time.
                _locationDropdownInitialized = true;
                cmbItemLocation.DropDownOpened += async (s, e) =>
                {
                    if (_locationDropdownNeedsRefresh)
                    {
                        // Cleared before awaiting, so opening the drop-down again while a reload
                        // is running does not start another one.
                        _locationDropdownNeedsRefresh = false;
                        await LoadItemLocationDropdown(forceRefresh: true);
                    }
                };
                cmbItemLocation.SelectionChanged += OnItemLocationSelectionChanged;
            }

            // A count above one means locations beyond "(none)" are already loaded; an account
            // with no locations keeps a count of one and is queried again on every call.
            if (!forceRefresh && cmbItemLocation.Items.Count > 1) return;

            // The active account wins over the current one; with neither set, zero selects the
            // "(none)"-only branch.
            int currentAccountId = _activeAccountContext?.AccountId
                                 ?? _currentAccountContext?.AccountId
                                 ?? 0;

            // No account context yet — show just (none).
            if (currentAccountId == 0)
            {
                cmbItemLocation.Items.Clear();
                cmbItemLocation.Items.Add(new ComboBoxItem { Content = "(none)", Tag = 0 });
                _locationLookup.Clear();
                return;
            }

            List<(int Id, string Name, string City, string State,
                  string PostalCode, string Country)> locations;
            try
            {
                // The query runs on a thread-pool thread, and the combo is only touched after the
                // await returns.
                locations = await Task.Run(async () =>
                {
                    var rows = new List<(int, string, string, string, string, string)>();
                    using (var conn = new System.Data.SqlClient.SqlConnection(Calrator.Helpers.AppSettings.ConnectionString))
                    using (var cmd = new System.Data.SqlClient.SqlCommand(@"
        SELECT LocationID, LocationName,
               ISNULL(City, ''),
               ISNULL(State, ''),
               ISNULL(PostalCode, ''),
               ISNULL(Country, '')
        FROM   ItemLocations
        WHERE  UserID = @UserID
          AND  AccountID = @AccountID
        ORDER  BY LocationName", conn))
                    {
                        cmd.Parameters.AddWithValue("@UserID",    _currentUserId);
                        cmd.Parameters.AddWithValue("@AccountID", currentAccountId);
                        await conn.OpenAsync();
                        using (var r = await cmd.ExecuteReaderAsync())
                            while (await r.ReadAsync())
                                rows.Add((r.GetInt32(0), r.GetString(1),
                                          r.GetString(2), r.GetString(3),
                                          r.GetString(4), r.GetString(5)));
                    }
                    return rows;
                });

                // Clearing happens only after the query succeeds, so a failed read leaves the
                // previous items and lookup in place.
                cmbItemLocation.Items.Clear();
                cmbItemLocation.Items.Add(new ComboBoxItem { Content = "(none)", Tag = 0 });
                _locationLookup.Clear();

                foreach (var (id, name, city, state, postal, country) in locations)
                {
                    // The Tag carries the location ID, and the "(none)" entry uses zero.
                    cmbItemLocation.Items.Add(new ComboBoxItem { Content = name, Tag = id });
                    _locationLookup[id] = (name, city, state, postal, country);
                }
            }
            catch { }
        }
    }
}
