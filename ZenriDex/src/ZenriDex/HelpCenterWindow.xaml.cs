/*
 * Shows an in-app help window: a searchable list of fixed topics on one side and, on the other, a
 * body panel filled in code for whichever topic is selected. The constructor registers the topics,
 * runs the filter once to fill the list, and then selects the requested topic. Each selection
 * change clears pnlBody and runs that topic's Build delegate. Build delegates only append through
 * the Add* helpers, so they rely on the panel having just been cleared. The search box re-runs the
 * filter on every text change. The query is matched, trimmed and as a single substring, against
 * each topic's joined text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenriDex 
{
    public partial class HelpCenterWindow : Window
    {
        /// <summary>
        /// Normalized topic id requested by the caller, never null or blank, because the
        /// constructor substitutes "home" for those values.
        /// </summary>
        private readonly string _initialTopic;
        /// <summary>
        /// Every topic in registration order. The list order is the display order when no search is
        /// active. Its first entry, "home", is the fallback when the requested id is not found.
        /// </summary>
        private readonly List<HelpTopic> _topics = new List<HelpTopic>();

        /// <summary>
        /// Any topic id can be passed. An unknown id does not fail; it opens the first registered
        /// topic. Matching ignores case, so "SmartList" opens the "smartlist" topic.
        /// </summary>
        public HelpCenterWindow(string initialTopic = "home")
        {
            // Must run first so lstTopics, txtSearch and the other named controls exist before the
            // filter and selection code touches them.
            InitializeComponent();
            _initialTopic = string.IsNullOrWhiteSpace(initialTopic) ? "home" : initialTopic;
            // Topics must be registered before the filter runs, otherwise the list would be bound
            // to an empty collection.
            BuildTopics();
            // With no prior selection, this binds the full list and selects index 0. That raises
            // SelectionChanged and renders the first topic before the requested one is chosen
            // below.
            ApplyTopicFilter();

            // First() cannot throw here because BuildTopics always adds entries. If the requested
            // id matches nothing, for example "billing", the first topic (home) is used instead.
            var start = _topics.FirstOrDefault(t => t.Id.Equals(_initialTopic, StringComparison.OrdinalIgnoreCase)) ?? _topics.First();
            // Selecting a different item raises Topics_SelectionChanged, which renders this
            // topic's body. If start is already selected (the home case), no event fires and the
            // body drawn by the filter call stays.
            lstTopics.SelectedItem = start;
            lstTopics.ScrollIntoView(start);
        }

        /// <summary>
        /// Registers each topic with its searchable text and the method that renders its body. Ids
        /// are compared case-insensitively by the constructor, so two ids differing only in case
        /// would make the later one unreachable by id.
        /// </summary>
        private void BuildTopics()
        {
            // Kept first because the constructor falls back to _topics.First() and the filter's
            // default selection is index 0.
            _topics.Add(new HelpTopic
            {
                Id = "home",
                Title = "Help Center",
                NavDescription = "Start here",
                Subtitle = "Choose a guide on the left or search for what you need.",
                SearchText = "help getting started overview tutorials support",
                Build = BuildHome
            });

            _topics.Add(new HelpTopic
            {
                Id = "firstsetup",
                Title = "First-Time Setup",
                NavDescription = "New user checklist",
                Subtitle = "Connect eBay, sync account data, and import existing listings in the right order.",
                SearchText = "first time setup first-time new user ebay account add account sync import policies categories conditions item specifics",
                Build = BuildFirstTimeSetup
            });

            _topics.Add(new HelpTopic
            {
                Id = "quicklist",
                Title = "Quick List Tutorial",
                NavDescription = "Build listings fast",
                Subtitle = "Create many consistent listings from reusable templates, defaults, and photos.",
                SearchText = "quick list quicklist templates fields add row duplicate delete photos defaults field order labels titles",
                Build = BuildQuickList
            });

            _topics.Add(new HelpTopic
            {
                Id = "smartlist",
                Title = "Smart List Tutorial",
                NavDescription = "AI-assisted photo listings",
                Subtitle = "Turn listing photos into editable Work In Progress drafts with Gemini, while keeping you in control of every listing.",
                SearchText = "smart list smartlist gemini ai photos bulk photos rows create listings wip drafts retry failed listing style cloud ai category label price defaults",
                Build = BuildSmartList
            });

            _topics.Add(new HelpTopic
            {
                Id = "inventory",
                Title = "Inventory Tutorial",
                NavDescription = "Create, edit, search, submit",
                Subtitle = "Work with individual listings, folders, searches, and eBay submission.",
                SearchText = "inventory listing create edit folder search submit ebay active error work in progress archive",
                Build = BuildInventory
            });

            _topics.Add(new HelpTopic
            {
                Id = "pictureerrors",
                Title = "Picture Error Repair",
                NavDescription = "Repair broken eBay photos",
                Subtitle = "Re-host saved listing photos without deleting and re-adding them by hand.",
                SearchText = "picture error pictures photos grey squares broken ebay url local path rehost repair resubmit",
                Build = BuildPictureErrors
            });

            _topics.Add(new HelpTopic
            {
                Id = "listings",
                Title = "Creating & Revising Listings",
                NavDescription = "From draft to eBay",
                Subtitle = "A practical checklist for preparing, submitting, and revising a listing.",
                SearchText = "listing submit revise error dimensions sku notes vat category condition policies pictures",
                Build = BuildListings
            });

            _topics.Add(new HelpTopic
            {
                Id = "sales",
                Title = "Sales & Orders",
                NavDescription = "Orders, tracking, fees",
                Subtitle = "Sync orders, review earnings, print labels, and add tracking.",
                SearchText = "sales orders fees profit promoted listing transaction shipping tracking label shipped",
                Build = BuildSales
            });

            _topics.Add(new HelpTopic
            {
                Id = "ebay",
                Title = "eBay Accounts & Sync",
                NavDescription = "Accounts and eBay data",
                Subtitle = "Connect accounts and keep policies, categories, listings, and orders synchronized.",
                SearchText = "ebay account connect oauth sync policies categories conditions item specifics import",
                Build = BuildEbay
            });

            _topics.Add(new HelpTopic
            {
                Id = "database",
                Title = "Database & Backups",
                NavDescription = "Server, workstation, backup",
                Subtitle = "Understand where Calrator data lives and how to protect it.",
                SearchText = "database sql server workstation backup compact restore network main server",
                Build = BuildDatabase
            });

            _topics.Add(new HelpTopic
            {
                Id = "shortcuts",
                Title = "Keyboard Shortcuts",
                NavDescription = "Work faster",
                Subtitle = "Useful keyboard actions available throughout Calrator.",
                SearchText = "keyboard shortcut delete quick list keys search",
                Build = BuildShortcuts
            });

            _topics.Add(new HelpTopic
            {
                Id = "troubleshooting",
                Title = "Troubleshooting",
                NavDescription = "Common fixes",
                Subtitle = "Fast checks for common setup, database, eBay, and listing issues.",
                SearchText = "troubleshoot error sql database ebay submit connection photos refresh sync installer",
                Build = BuildTroubleshooting
            });

            _topics.Add(new HelpTopic
            {
                Id = "about",
                Title = "About Calrator",
                NavDescription = "Version information",
                Subtitle = "Application and version information.",
                SearchText = "about version calrator",
                Build = BuildAbout
            });
        }

        /// <summary>
        /// Re-filters on every keystroke. Because the filter keeps the current topic when it still
        /// matches, typing does not keep re-rendering the body.
        /// </summary>
        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyTopicFilter();
        }

        /// <summary>
        /// Rebinds the list to the topics matching the search box, then settles the selection. The
        /// current topic is kept if it still matches, otherwise the first match is used. If nothing
        /// matches, the no-results page is shown.
        /// </summary>
        private void ApplyTopicFilter()
        {
            // Returns early while the named list control is not yet connected, which can be the
            // case if a search text change is raised while InitializeComponent is still loading
            // the XAML.
            if (lstTopics == null)
                return;

            // The null-conditional covers the same early-load case for the search box. Only outer
            // whitespace is trimmed, so inner spaces remain part of the phrase being searched.
            var q = (txtSearch?.Text ?? string.Empty).Trim();
            // An empty query binds _topics itself rather than a copy. Otherwise the four text
            // fields are joined with spaces and searched for the whole query, ignoring case. For
            // example, "tracking" matches only the Sales topic, while "photo sync" matches no
            // topic because no joined text contains that exact phrase.
            var filtered = string.IsNullOrWhiteSpace(q)
                ? _topics
                : _topics.Where(t =>
                    (t.Title + " " + t.NavDescription + " " + t.Subtitle + " " + t.SearchText)
                        .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // Captured before ItemsSource is replaced, because the replacement can reset the
            // list's selection.
            var current = lstTopics.SelectedItem as HelpTopic;
            lstTopics.ItemsSource = filtered;

            // Contains uses reference equality, since HelpTopic does not override Equals. This
            // works because every filtered list holds the same instances created in BuildTopics.
            if (current != null && filtered.Contains(current))
            {
                // Restores the same topic. Since the item does not change, the body is not rebuilt
                // and any scroll position in it is kept.
                lstTopics.SelectedItem = current;
            }
            else if (filtered.Count > 0)
            {
                // Selecting the first match raises SelectionChanged, which renders that topic's
                // body.
                lstTopics.SelectedIndex = 0;
            }
            else
            {
                // Needed because with no items the selection is null, and Topics_SelectionChanged
                // returns early on null, which would leave the previous topic's body on screen.
                ShowNoResults();
            }
        }

        /// <summary>
        /// Renders the selected topic. A null selection (empty filter result or cleared list)
        /// leaves the panel alone, so ShowNoResults handles the empty case.
        /// </summary>
        private void Topics_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var topic = lstTopics.SelectedItem as HelpTopic;
            if (topic == null)
                return;

            txtTopicTitle.Text = topic.Title;
            txtTopicSubtitle.Text = topic.Subtitle;
            // Clearing must come before Build: Build methods only append, and AddHeading gives the
            // first element a zero top margin by checking for an empty panel.
            pnlBody.Children.Clear();
            // Build is one of the Build* instance methods assigned in BuildTopics. It writes
            // straight into pnlBody through the Add* helpers.
            topic.Build();
        }

        /// <summary>
        /// Replaces the header and body with a search hint. The list selection stays empty, so
        /// choosing any topic after the search is changed renders normally.
        /// </summary>
        private void ShowNoResults()
        {
            txtTopicTitle.Text = "No help topics found";
            txtTopicSubtitle.Text = "Try a broader search such as photos, listings, sales, eBay, or database.";
            pnlBody.Children.Clear();
            AddParagraph("No matching topic was found. Clear the search box to see all available guides.");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shared factory for every text element in the body. The line height is the font size plus
        /// 7, so the default 13 gives 20, a 17 heading gives 24 and 12.5 step detail gives 19.5.
        /// Text wraps, and weight and colour fall back to Normal and a dark blue-grey when not
        /// supplied.
        /// </summary>
        private TextBlock NewText(string text, double size = 13, FontWeight? weight = null, Brush foreground = null)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight ?? FontWeights.Normal,
                Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(47, 65, 86)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = size + 7
            };
        }

        /// <summary>
        /// Adds a section heading. The top margin is 18 only when something is already in the
        /// panel, so the first heading of a page sits flush with the top.
        /// </summary>
        private void AddHeading(string text)
        {
            var block = NewText(text, 17, FontWeights.SemiBold, new SolidColorBrush(Color.FromRgb(15, 39, 71)));
            block.Margin = new Thickness(0, pnlBody.Children.Count == 0 ? 0 : 18, 0, 8);
            pnlBody.Children.Add(block);
        }

        /// <summary>
        /// Adds a body paragraph in the default style, with an 8-unit gap below to separate it from
        /// the next element.
        /// </summary>
        private void AddParagraph(string text)
        {
            var block = NewText(text);
            block.Margin = new Thickness(0, 0, 0, 8);
            pnlBody.Children.Add(block);
        }

        /// <summary>
        /// Adds one bullet row: a blue bold dot followed by wrapping text.
        /// </summary>
        private void AddBullet(string text)
        {
            // A horizontal StackPanel gives its children unlimited width, so text inside it would
            // never wrap without the MaxWidth set below.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(3, 2, 0, 4) };
            row.Children.Add(NewText("•", 14, FontWeights.Bold, new SolidColorBrush(Color.FromRgb(37, 99, 235))));
            var txt = NewText(text);
            txt.Margin = new Thickness(8, 0, 0, 0);
            // Caps the bullet text at 700 units so long bullets wrap into several lines instead of
            // running off to the right.
            txt.MaxWidth = 700;
            row.Children.Add(txt);
            pnlBody.Children.Add(row);
        }

        /// <summary>
        /// Adds a numbered step: a round badge with the number in a fixed 34-unit column and the
        /// title with its detail text in the remaining width. Numbers are taken as given, so a page
        /// can restart at 1 under a new heading, as BuildSmartList does.
        /// </summary>
        private void AddStep(int number, string title, string text)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A corner radius of 13 is half the 26-unit size, which turns the border into a
            // circle.
            var badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(Color.FromRgb(220, 235, 252)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            badge.Child = new TextBlock
            {
                Text = number.ToString(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 88, 155)),
                FontSize = 12
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var stack = new StackPanel();
            stack.Children.Add(NewText(title, 13.5, FontWeights.SemiBold, new SolidColorBrush(Color.FromRgb(23, 59, 103))));
            var detail = NewText(text, 12.5);
            detail.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(detail);
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            pnlBody.Children.Add(grid);
        }

        /// <summary>
        /// Adds a highlighted callout: a light blue rounded box with a semibold title above
        /// slightly smaller body text, spaced 10 above and 8 below.
        /// </summary>
        private void AddTip(string title, string text)
        {
            var tip = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(239, 248, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 10, 0, 8)
            };
            var stack = new StackPanel();
            stack.Children.Add(NewText(title, 12.5, FontWeights.SemiBold, new SolidColorBrush(Color.FromRgb(29, 78, 140))));
            var body = NewText(text, 12.2);
            body.Margin = new Thickness(0, 3, 0, 0);
            stack.Children.Add(body);
            tip.Child = stack;
            pnlBody.Children.Add(tip);
        }

        /// <summary>
        /// Landing page. Its bullets are plain text naming other topics, not links, and they are
        /// written by hand, so they do not change when topics are added or removed.
        /// </summary>
        private void BuildHome()
        {
            AddHeading("Welcome to Calrator");
            AddParagraph("The Help menu is designed to stay inside Calrator so users do not have to leave the program to learn a workflow. Select a topic on the left, or use the search box.");
            AddHeading("Recommended starting points");
            AddBullet("First-Time Setup — connect eBay, sync account data, and import existing listings in the right order.");
            AddBullet("Quick List Tutorial — learn the fastest workflow for creating multiple listings.");
            AddBullet("Smart List Tutorial — turn batches of listing photos into editable WIP drafts with Gemini.");
            AddBullet("Creating & Revising Listings — prepare a listing and send it to eBay.");
            AddBullet("Picture Error Repair — repair active listings whose eBay-hosted pictures have broken while preserving the saved originals.");
            AddBullet("Sales & Orders — sync orders, review fees, and add tracking.");
            AddBullet("Database & Backups — understand server/workstation setups and protect your data.");
            AddTip("This Help Center can grow with Calrator", "New tutorials can be added here as features are finalized, without redesigning the Help menu.");
        }

        /// <summary>
        /// Setup checklist page. The numbered steps and the first tip describe the same order:
        /// connect an account, sync policies, categories and conditions, then import listings last.
        /// </summary>
        private void BuildFirstTimeSetup()
        {
            AddHeading("First-time Calrator setup checklist");
            AddParagraph("Follow this order when setting up Calrator for a new user or a new eBay account. Syncing the account data before importing listings gives Calrator the policies, categories, conditions, and item specifics it needs to match the imported listings correctly.");
            AddStep(1, "Add an eBay account", "Open Settings and add/connect the eBay account. Sign in through the eBay authorization window and approve Calrator. When the account is connected, choose it in the account selector before continuing.");
            AddStep(2, "Open Sync & Import", "Go to Settings → Sync & Import. In Configure for Account, choose the eBay account you just connected. Repeat the sync steps for each eBay account you add to Calrator.");
            AddStep(3, "Sync policies", "Click Sync Policies to download the account's shipping, payment, and return policies. These policies are used by Inventory, Quick List, Smart List, and mobile-created Work In Progress drafts.");
            AddStep(4, "Sync categories", "Click Sync Categories to refresh eBay category data and store categories for the selected account. This lets Calrator show the correct category choices and seller-store categories.");
            AddStep(5, "Sync conditions and item specifics", "Click Sync Conditions & Item Specifics so Calrator can load the condition options and item-specific requirements used by listing forms and Smart List category matching.");
            AddStep(6, "Import existing eBay listings last", "After the sync steps are complete, click Import All from eBay. Calrator imports the active listings for the selected account and matches them against the policies, categories, photos, and item data that were already synced.");
            AddStep(7, "Review defaults before listing", "After import, check Inventory, Quick List, and Smart List defaults such as shipping, payment, returns, item location, weight, listing style, and photo folder settings before creating new listings.");
            AddTip("Recommended order", "Add account → Sync Policies → Sync Categories → Sync Conditions & Item Specifics → Import All from eBay. Importing last gives Calrator the best chance of connecting imported listings to the correct account data.");
            AddTip("Multiple accounts", "If the user has more than one eBay account, select each account in Configure for Account and run the sync/import workflow separately for that account.");
        }

        /// <summary>
        /// Page for the template-based bulk listing workflow: seven numbered steps, then a section
        /// of loose actions and a best-practice tip.
        /// </summary>
        private void BuildQuickList()
        {
            AddHeading("Quick List workflow");
            AddStep(1, "Choose or create a template", "Use the Current Template selector. Click Templates beside it to manage reusable templates for the type of inventory you are listing.");
            AddStep(2, "Choose the fields you want to work with", "Use Fields to control which Quick List fields are visible. Add Field can create additional custom fields, and Field Order controls the order of configurable fields.");
            AddStep(3, "Add your first row", "Click Add Row and enter the values that make this item unique, such as issue date, cover, label information, condition notes, price, quantity, weight, and policies.");
            AddStep(4, "Apply defaults", "Use Apply Defaults to fill account/template defaults such as shipping, payment, return policy, category, item location, and other reusable values.");
            AddStep(5, "Duplicate for speed", "Select a completed row and click Duplicate when the next listing is similar. Edit only the values that are different.");
            AddStep(6, "Add photos", "Use Photos to choose and assign images. Image Count shows the number of images associated with the row, while Photos gives you access to the assigned pictures.");
            AddStep(7, "Review before creating listings", "Check generated titles, prices, quantities, condition, policies, categories, and photo counts before moving the rows into the normal listing workflow.");

            AddHeading("Useful Quick List actions");
            AddBullet("The # column stays frozen while you scroll horizontally so you can always see which listing row you are editing.");
            AddBullet("Delete a selected row with the toolbar Delete button or the keyboard Delete key. Calrator asks for confirmation before the row is removed.");
            AddBullet("Use Clear when you intentionally want to reset the working Quick List data.");
            AddBullet("Use templates for repeatable product types instead of rebuilding the same fields and defaults every time.");
            AddTip("Best practice", "Build one row completely, verify it, then duplicate it. This reduces repeated typing and makes large batches more consistent.");
        }

        /// <summary>
        /// Page for the photo-driven AI drafting workflow. It has two numbered sequences, each
        /// starting at 1, separated by headings, then a longer list of behaviour notes.
        /// </summary>
        private void BuildSmartList()
        {
            AddHeading("What Smart List does");
            AddParagraph("Smart List uses Gemini to analyze the photos you assign to each row and create editable Work In Progress (WIP) listing drafts. Smart List does not automatically submit listings to eBay.");
            AddHeading("Before your first batch");
            AddStep(1, "Set up Cloud AI", "Click Cloud AI Setup and save your Gemini API key. The status line should show that Gemini is ready and the key is saved before you create listings.");
            AddStep(2, "Choose your Listing Style", "Use Listing Style to tell Gemini how you want titles and listing details written. Save the style you want to reuse for future Smart List batches.");
            AddStep(3, "Choose the eBay account and defaults", "Select the eBay account, Shipping, Payment, Returns, and Item Location at the top. Weight (lbs) and Weight (oz) sit beside Shipping; when you enter them, Calrator copies that batch weight into every Work In Progress draft created from the Smart List batch.");
            AddHeading("Build a Smart List batch");
            AddStep(1, "Create the rows", "Enter the number of rows and click Create Rows, or use Add Row and Delete Row to adjust the batch. Each row represents one listing.");
            AddStep(2, "Set Photos/listing", "Enter how many photos belong to each listing, then use Bulk Add Photos to distribute a large photo selection across the rows in order. You can also use Add Photos on an individual row.");
            AddStep(3, "Add hints when useful", "Hint / Notes is optional. Use it when a photo needs context that Gemini may not be able to infer reliably, such as a specific model, edition, flaw, or detail you want emphasized.");
            AddStep(4, "Fill repeated values quickly", "Enter Label, Label #, Price, Store Category, or an exact eBay Category once, then click that column name to fill the rows. Label # continues as a sequence. The blue-corner drag-fill handles are also available.");
            AddStep(5, "Choose a Store Category when you know it", "Store Category defaults to Auto — let Gemini choose. If you manually select a Store Category, Smart List uses your selection as authoritative and skips Gemini Store Category matching for that row. This is useful for keeping similar items in the same seller-store category.");
            AddStep(6, "Choose an exact eBay category when needed", "Leave eBay Category on Auto when Gemini/category matching should choose it. Click Browse to force an exact category for a row. The × button clears the exact choice and returns the row to Auto.");
            AddStep(7, "Create Listings", "When the rows and photos are ready, click Create Listings. Smart List analyzes the entire batch first. Calrator waits until every row is successfully ready before it writes any WIP listings, then creates the full batch in Smart List row order.");

            AddHeading("Important Smart List behavior");
            AddBullet("Photos are assigned per row. Check each row's photo count before creating listings so pictures do not end up with the wrong item.");
            AddBullet("Ready shows how many rows have enough information/photos to be processed; the row Status explains what is still needed.");
            AddBullet("Results opens the generated result for a row so you can review what Smart List produced.");
            AddBullet("Temporary Gemini failures retry automatically up to three times. The row Status shows Auto retry 1 of 3, 2 of 3, or 3 of 3 while a retry is actually running.");
            AddBullet("Successful rows are held as Ready - Waiting while another row is retrying. They are staged in memory and are not written to Work In Progress yet.");
            AddBullet("Retry Failed retries only rows that still need attention. Once every row in the batch is ready, Calrator creates the entire WIP batch together in Smart List row order so a retried row does not drop to the bottom.");
            AddBullet("Descriptions keep the paragraph and blank-line spacing shown in Quick List / Smart List when they are converted into the Work In Progress rich-text editor.");
            AddBullet("Create Listings produces editable WIP drafts only. Always review the generated title, description/details, category, price, condition, policies, and photos before submitting to eBay.");
            AddBullet("Gemini can make mistakes. Treat AI-generated listing information as a draft and verify facts that matter to the buyer.");
            AddTip("Best practice", "For large batches, start with a few rows first. Confirm your photo grouping, Listing Style, defaults, and generated results, then run the larger batch.");
        }

        /// <summary>
        /// Page for the main listing workspace: four numbered steps, then one bullet per listing
        /// folder and a tip about refreshing.
        /// </summary>
        private void BuildInventory()
        {
            AddHeading("Inventory at a glance");
            AddParagraph("Inventory is the main workspace for individual Calrator listings. The folder on the left controls which listings are shown, while the editor on the right controls the selected listing.");
            AddStep(1, "Pick the correct eBay account", "Use the Account selector before creating or editing listings so policies and eBay data are associated with the correct account.");
            AddStep(2, "Create or select a listing", "Click Create for a new listing, or select an existing row to load it into the Listing Editor.");
            AddStep(3, "Complete the editor tabs", "Use Main for the core listing, Pictures for images, More Options for fields such as SKU and package dimensions, and Item Specifics for category-specific data.");
            AddStep(4, "Save, then submit", "Save your work locally. When the listing is ready, use the emerald Submit to eBay button.");
            AddHeading("Folders");
            AddBullet("Work In Progress contains listings still being prepared.");
            AddBullet("Active contains listings successfully submitted to eBay.");
            AddBullet("Scheduled contains listings queued for a scheduled submission.");
            AddBullet("Error contains listings that failed submission. Open the listing, correct the problem, and submit it again; a successful retry moves it to Active.");
            AddBullet("Picture Errors contains active listings where eBay reports a gallery-picture problem. If Calrator still has the original local path or a recoverable URL, resubmit the listing to re-host the pictures automatically.");
            AddBullet("Completed contains finished workflow items, while Archived is for listings intentionally removed from the normal working view.");
            AddTip("Refresh", "You can re-click the folder you are already viewing to refresh that folder.");
        }

        /// <summary>
        /// Page for repairing listings whose hosted pictures broke: four steps in repair order and
        /// a tip for when the original files are gone.
        /// </summary>
        private void BuildPictureErrors()
        {
            AddHeading("What Picture Errors means");
            AddParagraph("A listing can remain active on eBay while one or more eBay-hosted gallery pictures become unavailable. Calrator keeps the saved picture records so the listing can often be repaired without finding and attaching the photos again.");
            AddStep(1, "Open Picture Errors", "Select the Picture Errors folder in Inventory and choose the affected listing.");
            AddStep(2, "Confirm the saved pictures", "Open the Pictures tab. If the original local/network paths are still present, leave the pictures exactly as they are.");
            AddStep(3, "Resubmit / revise", "Submit the affected active listing again. For a listing flagged with a gallery-picture error, Calrator forces the pictures to be re-hosted instead of reusing the stale eBay picture URL.");
            AddStep(4, "Verify the repair", "After eBay accepts the revision, Calrator stores the fresh eBay picture URLs and clears the picture-error flag.");
            AddTip("If the original file is missing", "Calrator can also try to recover a still-working saved eBay image URL and re-host it. If neither source is available, Calrator stops and reports the missing picture rather than silently revising with fewer photos.");
        }

        /// <summary>
        /// Pre-submission checklist page, followed by numbered submission steps and a short
        /// paragraph on revising active listings.
        /// </summary>
        private void BuildListings()
        {
            AddHeading("Before you submit");
            AddBullet("Title is complete and within eBay's title limit.");
            AddBullet("Price, quantity, duration/listing type, category, and condition are correct.");
            AddBullet("Shipping, payment, return policy, and item location are selected.");
            AddBullet("Photos are attached and in the intended order.");
            AddBullet("Package weight and dimensions are present when your shipping setup requires them.");
            AddBullet("Item specifics are complete enough for the selected category.");
            AddHeading("Submitting a new listing");
            AddStep(1, "Save", "Save the local Calrator record first so your latest edits are stored.");
            AddStep(2, "Submit to eBay", "Click the emerald Submit to eBay button. Calrator sends the listing to the currently selected eBay account.");
            AddStep(3, "Check the result", "A successful submission becomes Active. If eBay rejects the listing, Calrator places it in Error and stores the error so you can correct and resubmit it.");
            AddHeading("Revising an active listing");
            AddParagraph("Open the active listing, make the desired changes, save them, then use Revise on eBay. Always confirm that the revision succeeded before moving on.");
        }

        /// <summary>
        /// Page for working with orders: account choice, syncing, review and shipping steps,
        /// followed by a note on fees that post after the sale.
        /// </summary>
        private void BuildSales()
        {
            AddHeading("Sales workflow");
            AddStep(1, "Choose the eBay account", "Select the account whose orders you want to work with.");
            AddStep(2, "Sync Orders", "Use Sync Orders to pull current order information from eBay. You can also click the currently selected Order Status folder again to refresh that view from the local Calrator order database.");
            AddStep(3, "Review the order", "Select an order to see buyer/shipping information, tracking, and fees/profit information on the right.");
            AddStep(4, "Ship and track", "Use Print Label when appropriate, then add or update the carrier and tracking number. Mark the order shipped when the workflow is complete.");
            AddHeading("Fees & profit");
            AddParagraph("Calrator shows the sale amount and available eBay transaction/ad fees so the displayed net amount can track eBay's order earnings as closely as the API data allows.");
            AddTip("Fees can post later", "Recent orders may receive additional financial transactions after the original sale. Refresh/sync recent orders when an eBay fee appears later than the sale itself.");
        }

        /// <summary>
        /// Page about connecting marketplace accounts. It covers account-scoped data and the sync
        /// actions, which also appear as numbered steps on the setup page.
        /// </summary>
        private void BuildEbay()
        {
            AddHeading("Connecting eBay");
            AddParagraph("Use Settings to connect or add eBay accounts. Calrator stores account-specific tokens and loads policies/categories for the selected account.");
            AddHeading("Multiple accounts");
            AddBullet("Calrator remembers the last selected eBay account when the program closes and restores that account the next time it opens.");
            AddBullet("Inventory, Sales, Quick List defaults, policies, categories, and item locations are account-scoped. Always confirm the account selector before making a large batch change.");
            AddHeading("Useful sync actions");
            AddBullet("Import All from eBay — bring existing eBay listings into Calrator.");
            AddBullet("Sync Policies — refresh business policies such as shipping, payment, and returns.");
            AddBullet("Sync Categories — refresh category data used by the listing editor.");
            AddBullet("Sync Conditions & Specifics — refresh category condition and item-specific requirements.");
            AddTip("When something looks stale", "Confirm the correct eBay account is selected, then run the relevant sync before assuming the local data is wrong.");
        }

        /// <summary>
        /// Page contrasting the server and workstation installations, with numbered backup steps
        /// and a tip on keeping backups off the database drive.
        /// </summary>
        private void BuildDatabase()
        {
            AddHeading("Main/server vs workstation");
            AddParagraph("During Setup, choose Main / Server for the computer that stores the Calrator database. Choose Connect to an existing Calrator server for additional computers that should use the same data over the network.");
            AddBullet("Server installation: SQL Server is reused or installed when required, and the Calrator database lives on that computer.");
            AddBullet("Workstation installation: Calrator is installed without a second SQL Server and connects to the existing server.");
            AddHeading("Backups");
            AddStep(1, "Open Settings → Database", "Go to the Database & Storage section.");
            AddStep(2, "Backup Database", "Choose where you want to save the .bak file and keep that backup somewhere protected from a failure of the main computer.");
            AddStep(3, "Compact Database", "Use Compact only as maintenance when appropriate; it is not a substitute for a backup.");
            AddTip("Production habit", "Back up before major upgrades, database changes, or large imports. A backup stored only on the same drive as the database does not protect against drive failure.");
        }

        /// <summary>
        /// Short page listing the few keyboard actions described elsewhere, chiefly the row delete
        /// key in the template list view.
        /// </summary>
        private void BuildShortcuts()
        {
            AddHeading("Current shortcuts");
            AddBullet("Quick List: Delete — removes the selected row(s), using the same delete logic as the toolbar button.");
            AddBullet("Standard text fields: Ctrl+C / Ctrl+V / Ctrl+X — copy, paste, and cut where supported by Windows controls.");
            AddBullet("Menus: Alt plus the underlined menu letter — opens top menu commands that expose an access key.");
            AddParagraph("This page is intentionally small right now. As more keyboard shortcuts are finalized, they can be added here without changing the main interface.");
        }

        /// <summary>
        /// Page of problem headings, each followed by the checks or steps for that problem,
        /// covering listing errors, network connections, stale data and broken pictures.
        /// </summary>
        private void BuildTroubleshooting()
        {
            AddHeading("A listing went to Error");
            AddParagraph("Open the Error folder, select the listing, read the eBay error, correct the relevant field, save, and submit again. A successful retry moves the listing to Active.");
            AddHeading("A workstation cannot connect to the server");
            AddBullet("Confirm the main/server computer is powered on and on the same network.");
            AddBullet("Confirm the workstation is using the server computer name and Calrator SQL instance shown during setup/connection.");
            AddBullet("Check that SQL networking/firewall rules are enabled on the server computer.");
            AddHeading("eBay information looks out of date");
            AddBullet("Confirm the correct eBay account is selected.");
            AddBullet("Run the appropriate sync for listings, orders, policies, categories, or specifics.");
            AddHeading("An active listing shows gray / missing eBay pictures");
            AddParagraph("Open Picture Errors and inspect the saved Pictures tab. If the original paths or a recoverable saved URL are present, resubmit the listing. Calrator will re-host the photos and save fresh eBay picture URLs.");
            AddHeading("Photos or grid data look stale");
            AddParagraph("Refresh the current folder/grid and reopen the listing before making a second change. If the issue remains reproducible, record the exact steps so it can be debugged consistently.");
        }

        /// <summary>
        /// Builds the about page. The version comes from the executing assembly, which is the one
        /// containing this window.
        /// </summary>
        private void BuildAbout()
        {
            // Starting value that is shown when the version cannot be read.
            string version = "Unknown";
            try
            {
                // Version can be null, and the null-coalescing keeps "Unknown" in that case.
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
            }
            catch
            {
                // ignored
            }

            AddHeading("Calrator");
            AddParagraph("Desktop listing and order-management software for eBay workflows.");
            AddBullet("Application version: " + version);
            AddBullet("Help Center: built-in user guide");
            AddParagraph("Use the Help menu whenever you need to return to this guide.");
        }

        /// <summary>
        /// One help entry. It holds an id for lookup at startup, four text fields joined together
        /// for searching, and the delegate that draws its body. Instances are created once and
        /// compared by reference when the filter restores a selection.
        /// </summary>
        private sealed class HelpTopic
        {
            /// <summary>
            /// Matched case-insensitively against the constructor argument. It is not part of the
            /// searched text.
            /// </summary>
            public string Id { get; set; }
            public string Title { get; set; }
            public string NavDescription { get; set; }
            public string Subtitle { get; set; }
            /// <summary>
            /// Extra lowercase keywords that are searched alongside the visible text, so queries
            /// such as "grey squares" find a topic whose title does not contain them.
            /// </summary>
            public string SearchText { get; set; }
            /// <summary>
            /// Appends this topic's content to pnlBody. The caller must clear the panel first.
            /// </summary>
            public Action Build { get; set; }
        }
    }
}
