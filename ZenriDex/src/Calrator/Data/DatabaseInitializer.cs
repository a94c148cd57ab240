/*
 * Brings a SQL Server database up to the schema the application expects by running a fixed,
 * ordered list of T-SQL batches. Initialize walks the array built by Statements and hands each
 * string to Execute, which opens its own connection, runs the batch and closes it again. The order
 * is load-bearing: SchemaVersions is created first because most later batches query it, tables are
 * created before the steps that alter or backfill them, and the seed inserts come after the Users
 * and Folders tables exist. Each step decides for itself whether to run, either by looking for a
 * marker row in SchemaVersions or by checking the catalog for the table, column or index it would
 * add. Nothing wraps the whole run in a transaction.
 */
using Dapper;
using System.Data.SqlClient;

namespace Calrator.Data
{
    /// <summary>
    /// Owns only a connection string and no other state, so one instance can call Initialize
    /// repeatedly and every call starts again from the first statement. All schema knowledge lives
    /// in the static Statements array. The instance part only decides which database those
    /// statements run against.
    /// </summary>
    public class DatabaseInitializer
    {
        /// <summary>
        /// Read once per statement by Execute, so each batch opens a fresh SqlConnection built from
        /// this same string. With ADO.NET connection pooling, which is on unless the string turns
        /// it off, those short-lived connections normally reuse one physical connection. Any
        /// database or catalog named in the string is where every CREATE, ALTER and seed insert
        /// lands.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Only stores the string. It runs no check and makes no connection, so a missing or
        /// malformed value first fails inside Execute when Initialize runs, not when the object is
        /// constructed.
        /// </summary>
        public DatabaseInitializer(string connectionString)
        {
            // Kept as a readonly field so the target database cannot change between the first and
            // last statement of a run.
            _connectionString = connectionString;
        }

        // ═══ NOTE ON DESIGN ═══════════════════════════════════════════════════
        // Each migration step is idempotent (safe to run multiple times).
        // Every step that adds a column to an EXISTING table checks whether
        // the column is already present before running ALTER TABLE, so
        // re-running Initialize() on an existing database is always safe.
        // ══════════════════════════════════════════════════════════════════════
        public void Initialize()
        {
            // Runs the batches strictly in array order, one round trip each. When a batch throws,
            // the exception leaves this loop and the remaining batches are not sent. Batches that
            // already completed stay applied, because each runs in its own autocommit scope. A
            // later call starts from the top again and relies on each batch's own guard to skip
            // finished work. As a worked case on a brand-new database, the Listing CREATE already
            // includes AccountID, so the later v2 batch finds the column present and skips its
            // ALTER and its CREATE INDEX. On an older database that lacked the column, the same v2
            // batch adds it and records 'v2-listing-accountid'.
            foreach (string sql in Statements())
                Execute(sql);
        }

        // ═══════════════════════════════════════════════════════════════════
        // Execute — runs a single SQL statement against the database.
        // Used both for CREATE TABLE steps and for ALTER TABLE / UPDATE steps.
        // ═══════════════════════════════════════════════════════════════════
        private void Execute(string sql)
        {
            // Opens a new connection for every statement instead of sharing one across the loop.
            // No session state carries from one batch to the next, so a variable such as @uid or
            // @pkName exists only inside the batch that declares it. Because of the using
            // declaration, the connection is disposed when this method returns. The command on the
            // next line is disposed first, since using declarations are released in reverse order.
            using var conn = new SqlConnection(_connectionString);
            // The whole multi-statement string, including its IF/BEGIN/END blocks, DECLAREs and
            // CTEs, goes to SQL Server as a single text batch. No parameters are attached, so
            // every table name, version marker and folder definition is a literal inside the SQL
            // itself. No CommandTimeout is set, so the SqlCommand default of 30 seconds applies to
            // each batch, including the index builds and deduplicating deletes.
            using var cmd  = new SqlCommand(sql, conn);
            // Opening happens only after the command is built and just before it runs, so the
            // connection is held for one batch at a time. If the server cannot be reached, the
            // exception comes from here and ends Initialize before any later statement is tried.
            conn.Open();
            // The affected-row count that ExecuteNonQuery returns is discarded, because the
            // batches only need to run, not report how many rows they touched. A T-SQL error
            // severe enough to raise surfaces here as an exception and stops the loop in
            // Initialize. Text from PRINT statements in the migrations goes to the connection's
            // InfoMessage event, and no handler is attached to it here.
            cmd.ExecuteNonQuery();
        }

        // ═══════════════════════════════════════════════════════════════════
        // Statements — ordered SQL steps: table creation, then column-add
        // migrations, then data-fix migrations, then seed data.
        // All steps are idempotent — safe to run multiple times.
        // ═══════════════════════════════════════════════════════════════════
        private static string[] Statements() => new[]
        {
            // ---------------------------------------------------------------
            // SchemaVersions — tracks which one-time migrations have been applied
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SchemaVersions' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.SchemaVersions (
                    Version   NVARCHAR(100) NOT NULL PRIMARY KEY,
                    AppliedAt DATETIME      NOT NULL DEFAULT GETDATE()
                );
            END",

            // ---------------------------------------------------------------
            // Users — local user profiles; one account per UserID
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Users' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Users (
                    UserID      INT IDENTITY(1,1) PRIMARY KEY,
                    Email       NVARCHAR(256) NULL,
                    DisplayName NVARCHAR(256) NULL,
                    CreatedAt   DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME()
                );
            END",

            // ---------------------------------------------------------------
            // EbayAccounts — one row per OAuth-authorised eBay account per user
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='EbayAccounts' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.EbayAccounts (
                    AccountID    INT IDENTITY(1,1) PRIMARY KEY,
                    UserID       INT           NOT NULL
                                 REFERENCES dbo.Users(UserID) ON DELETE CASCADE,
                    EbayUserID   NVARCHAR(128) NOT NULL DEFAULT '',
                    DisplayName  NVARCHAR(256) NULL,
                    AccessToken  NVARCHAR(MAX) NULL,
                    RefreshToken NVARCHAR(MAX) NULL,
                    TokenExpiry  DATETIME2     NULL,
                    Scope        NVARCHAR(MAX) NULL,
                    LastSyncedAt      DATETIME2  NULL,   -- replaces AppSettings.LastSyncedAt
                    LastOrderSyncedAt DATETIME   NULL,   -- order sync watermark
                    IsActive          BIT        NOT NULL DEFAULT 1,
                    CreatedAt    DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME()
                );
                CREATE INDEX IX_EbayAccounts_UserID ON dbo.EbayAccounts(UserID);
            END",

            // ── SyncCooldowns ─────────────────────────────────────────────
            // Stores a cooldown window per account, so a sync task can check
            // when it is safe to call the API again.
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SyncCooldowns' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.SyncCooldowns (
                    UserID      INT           NOT NULL,
                    AccountID   INT           NOT NULL
                                REFERENCES dbo.EbayAccounts(AccountID),
                    LockedUntil DATETIME2     NOT NULL,
                    Reason      NVARCHAR(512) NULL,
                    PRIMARY KEY (UserID, AccountID)
                );
            END",

            // ── SyncLock ──────────────────────────────────────────────────
            // Row-per-(user,account) lock record, stamped with the machine
            // that holds it.
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SyncLock' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.SyncLock (
                    UserId      INT           NOT NULL,
                    AccountId   INT           NOT NULL,
                    LockedAt    DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME(),
                    MachineName NVARCHAR(256) NOT NULL,
                    PRIMARY KEY (UserId, AccountId)
                );
            END",

            // -- SyncLeases: cooperative multi-instance lease ------------------
            // Row-per-(user, account, sync type) lease with heartbeat and
            // expiry, so different sync types can hold separate leases.
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SyncLeases' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.SyncLeases (
                    UserID          INT           NOT NULL,
                    AccountID       INT           NOT NULL,
                    SyncType        NVARCHAR(64)  NOT NULL,
                    MachineName     NVARCHAR(256) NOT NULL,
                    LockedAt        DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME(),
                    LastHeartbeatAt DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME(),
                    ExpiresAt       DATETIME2     NOT NULL,
                    CONSTRAINT PK_SyncLeases PRIMARY KEY (UserID, AccountID, SyncType)
                );
            END",

            // -- SyncHistory: per-account sync log -----------------------------
            // Records each sync run with its counts, success flag and error.
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SyncHistory' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.SyncHistory (
                    SyncID       INT IDENTITY(1,1) PRIMARY KEY,
                    UserID       INT      NOT NULL,
                    AccountID    INT      NOT NULL
                                 REFERENCES dbo.EbayAccounts(AccountID),
                    SyncedAt     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
                    ItemsUpdated INT       NULL,
                    OrdersSynced INT       NULL,
                    Success      BIT       NULL,
                    ErrorMessage NVARCHAR(MAX) NULL
                );
                CREATE INDEX IX_SyncHistory_Account ON dbo.SyncHistory(UserID, AccountID);
            END",

            // BusinessPolicies
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='BusinessPolicies' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.BusinessPolicies (
                    PolicyID    BIGINT        NOT NULL,
                    UserID      INT           NOT NULL,
                    AccountID   INT           NOT NULL,   -- NEW
                    PolicyType  NVARCHAR(50)  NOT NULL,
                    Name        NVARCHAR(255) NOT NULL,
                    Description NVARCHAR(MAX) NULL,
                    RawJSON     NVARCHAR(MAX) NULL,
                    CONSTRAINT PK_BusinessPolicies PRIMARY KEY (PolicyID, UserID, AccountID),
                    FOREIGN KEY (UserID) REFERENCES dbo.Users(UserID)
                );
                CREATE INDEX IX_BusinessPolicies_Account ON dbo.BusinessPolicies(UserID, AccountID);
            END",

            // StoreCategories
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='StoreCategories' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.StoreCategories (
                    Id         INT IDENTITY(1,1) PRIMARY KEY,
                    CategoryID NVARCHAR(50)  NOT NULL,
                    Name       NVARCHAR(500) NOT NULL,
                    ParentID   NVARCHAR(50)  NULL,
                    Level      INT           NOT NULL DEFAULT 1,
                    IsLeaf     BIT           NOT NULL DEFAULT 1,
                    UserID     INT           NOT NULL,
                    AccountID  INT           NOT NULL,   -- NEW
                    SyncedAt   DATETIME      NOT NULL DEFAULT GETDATE(),
                    CONSTRAINT UQ_StoreCategories UNIQUE (CategoryID, UserID, AccountID)
                );
                CREATE INDEX IX_StoreCategories_Account ON dbo.StoreCategories(UserID, AccountID);
                CREATE INDEX IX_StoreCategories_Parent  ON dbo.StoreCategories(ParentID);
                CREATE INDEX IX_StoreCategories_Level   ON dbo.StoreCategories(Level);
            END",

            // EbayCategories
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='EbayCategories' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.EbayCategories (
                    Id           INT IDENTITY(1,1) PRIMARY KEY,
                    CategoryId   NVARCHAR(50)  NOT NULL,
                    CategoryName NVARCHAR(500) NOT NULL,
                    ParentId     NVARCHAR(50)  NULL,
                    Level        INT           NOT NULL DEFAULT 1,
                    IsLeaf       BIT           NOT NULL DEFAULT 0,
                    Source       NVARCHAR(20)  NOT NULL DEFAULT 'eBay',
                    UserID       INT           NOT NULL DEFAULT 0,
                    SyncedAt     DATETIME      NOT NULL DEFAULT GETDATE(),
                    CONSTRAINT UQ_EbayCategories UNIQUE (CategoryId, Source, UserID)
                );
                CREATE INDEX IX_EbayCategories_Source ON dbo.EbayCategories(Source);
                CREATE INDEX IX_EbayCategories_Parent ON dbo.EbayCategories(ParentId);
                CREATE INDEX IX_EbayCategories_Level  ON dbo.EbayCategories(Level);
                CREATE INDEX IX_EbayCategories_User   ON dbo.EbayCategories(UserID);
            END",

            // CategoryConditions
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CategoryConditions' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.CategoryConditions (
                    Id                   INT IDENTITY(1,1) PRIMARY KEY,
                    CategoryId           BIGINT        NOT NULL,
                    ConditionId          INT           NOT NULL,
                    ConditionName        NVARCHAR(100) NOT NULL,
                    ConditionDescription NVARCHAR(500) NOT NULL DEFAULT '',
                    CONSTRAINT UQ_CatCondition UNIQUE (CategoryId, ConditionId)
                );
                CREATE INDEX IX_CategoryConditions_Cat ON dbo.CategoryConditions(CategoryId);
            END",

            // CategoryItemSpecifics
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CategoryItemSpecifics' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.CategoryItemSpecifics (
                    Id         INT IDENTITY(1,1) PRIMARY KEY,
                    CategoryId BIGINT        NOT NULL,
                    Name       NVARCHAR(200) NOT NULL,
                    Required   BIT           NOT NULL DEFAULT 0,
                    IsFreeText BIT           NOT NULL DEFAULT 1,
                    MinValues  INT           NOT NULL DEFAULT 0,
                    MaxValues  INT           NOT NULL DEFAULT 1,
                    CONSTRAINT UQ_CatSpecific UNIQUE (CategoryId, Name)
                );
                CREATE INDEX IX_CategoryItemSpecifics_Cat ON dbo.CategoryItemSpecifics(CategoryId);
            END",

            // CategorySpecificValues
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CategorySpecificValues' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.CategorySpecificValues (
                    Id           INT IDENTITY(1,1) PRIMARY KEY,
                    CategoryId   BIGINT        NOT NULL,
                    SpecificName NVARCHAR(200) NOT NULL,
                    Value        NVARCHAR(500) NOT NULL,
                    SortOrder    INT           NOT NULL DEFAULT 0
                );
                CREATE INDEX IX_CategorySpecificValues_Cat
                    ON dbo.CategorySpecificValues(CategoryId, SpecificName);
            END",

            // ---------------------------------------------------------------
            // Folders — saved-search folders shown in the left nav
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Folders' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Folders (
                    FolderID       INT IDENTITY(1,1) PRIMARY KEY,
                    FolderName     NVARCHAR(200) NOT NULL,
                    SQLWhereClause NVARCHAR(MAX) NOT NULL,
                    SortOrder      NVARCHAR(200) NOT NULL,
                    DisplayColumns NVARCHAR(MAX) NOT NULL,
                    ParentFolderID INT           NULL REFERENCES dbo.Folders(FolderID),
                    UserID         INT           NOT NULL DEFAULT 1
                );
            END",

            // ---------------------------------------------------------------
            // ItemLocations — physical locations (warehouse/shelf/bin) per user
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ItemLocations' AND xtype='U')
                BEGIN
                    CREATE TABLE dbo.ItemLocations (
                        LocationID   INT IDENTITY(1,1) PRIMARY KEY,
                        UserID       INT           NOT NULL DEFAULT 1,
                        LocationName NVARCHAR(200) NOT NULL,
                        City         NVARCHAR(100) NULL,       -- NEW
                        State        NVARCHAR(100) NULL,       -- NEW
                        PostalCode   NVARCHAR(20)  NULL,
                        Country      NVARCHAR(100) NULL,
                        AccountID    INT           NULL
                    );
                        END",

            // ---------------------------------------------------------------
            // Listing / Pictures / Metadata / GridLayouts / Settings / ItemSpecifics
            // — core per-user data tables
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Listing (
                    ListingID                BIGINT        IDENTITY(1,1) PRIMARY KEY,
                    UserID                   INT           NOT NULL,
                    AccountID                INT           NULL,   -- NEW: NULL = pre-migration rows
                    EbayItemId               BIGINT        NULL,
                    Title                    NVARCHAR(255) NOT NULL DEFAULT '',
                    Description              NVARCHAR(MAX) NULL,
                    Price                    DECIMAL(10,2) NOT NULL DEFAULT 0,
                    Quantity                 INT           NOT NULL DEFAULT 1,
                    QuantityToList           INT           NULL,
                    DispatchTimeMax          INT           NULL,
                    WeightLbs                INT           NULL,
                    WeightOz                 INT           NULL,
                    Sku                      NVARCHAR(100) NULL,
                    PackageLength            DECIMAL(10,2) NULL,
                    PackageWidth             DECIMAL(10,2) NULL,
                    PackageHeight            DECIMAL(10,2) NULL,
                    SellerNotes              NVARCHAR(MAX) NULL,
                    VatPercent               DECIMAL(5,2) NULL,
                    ConditionID              INT           NULL,
                    ConditionName            NVARCHAR(100) NULL,
                    ConditionDescription     NVARCHAR(255) NULL,
                    CategoryID               BIGINT        NULL,
                    CategoryName             NVARCHAR(255) NULL,
                    EbayCategoryId           NVARCHAR(50)  NULL,
                    EbayCategoryName         NVARCHAR(255) NULL,
                    StoreCategoryID          BIGINT        NULL,
                    StoreCategoryName        NVARCHAR(255) NULL,
                    ShippingPolicyId         BIGINT        NULL,
                    ShippingPolicyName       NVARCHAR(255) NULL,
                    PaymentPolicyId          BIGINT        NULL,
                    PaymentPolicyName        NVARCHAR(255) NULL,
                    ReturnPolicyId           BIGINT        NULL,
                    ReturnPolicyName         NVARCHAR(255) NULL,
                    ListingType              NVARCHAR(50)  NULL DEFAULT 'FixedPriceItem',
                    ListingDuration          NVARCHAR(50)  NULL DEFAULT 'GTC',
                    Currency                 NVARCHAR(10)  NULL DEFAULT 'USD',
                    BestOfferEnabled         BIT           NOT NULL DEFAULT 0,
                    AutoAcceptPercent        DECIMAL(5,2)  NULL,
                    AutoRejectPercent        DECIMAL(5,2)  NULL,
                    BuyItNowPrice            DECIMAL(10,2) NULL,
                    ReservePrice             DECIMAL(10,2) NULL,
                    BestOfferAutoAcceptPrice DECIMAL(10,2) NULL,
                    MinimumBestOfferPrice    DECIMAL(10,2) NULL,
                    Country                  NVARCHAR(50)  NULL,
                    PostalCode               NVARCHAR(20)  NULL,
                    ItemSpecificsJson        NVARCHAR(MAX) NULL,
                    ItemLocation             NVARCHAR(255) NULL,
                    ItemLocationCity         NVARCHAR(100) NULL,
                    ItemLocationState        NVARCHAR(100) NULL,
                    ItemLocationId           INT           NULL,
                    CrossBorderTrade         BIT           NULL,
                    CharityId                BIGINT        NULL,
                    DonationPercent          DECIMAL(5,2)  NULL,
                    IsSynced                 BIT           NOT NULL DEFAULT 0,
                    CreatedAt                DATETIME      NOT NULL DEFAULT GETDATE(),
                    UpdatedAt                DATETIME      NOT NULL DEFAULT GETDATE(),
                    RawJSON                  NVARCHAR(MAX) NULL,
                    SubTitle                 NVARCHAR(255) NULL,
                    OfferId                  NVARCHAR(100) NULL,
                    Status                   NVARCHAR(50)  NULL,
                    LastError                NVARCHAR(MAX) NULL,
                    ApiOrigin                NVARCHAR(50)  NULL,   -- 'Trading' | 'Feed' | NULL = local draft
                    LastSyncedAt             DATETIME2     NULL,   -- last time this row was refreshed from eBay
                    ScheduledAt              DATETIME2     NULL,   -- v30: scheduled publish time
                    IsArchived               BIT           NOT NULL DEFAULT 0,  -- v29: soft-archive flag
                    FOREIGN KEY (UserID) REFERENCES dbo.Users(UserID)
                );
                CREATE INDEX IX_Listing_UserID    ON dbo.Listing(UserID);
                CREATE INDEX IX_Listing_Account   ON dbo.Listing(UserID, AccountID);
                CREATE INDEX IX_Listing_UpdatedAt ON dbo.Listing(UpdatedAt);
                CREATE INDEX IX_Listing_IsSynced  ON dbo.Listing(IsSynced);
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Pictures' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Pictures (
                    PictureID INT IDENTITY(1,1) PRIMARY KEY,
                    ListingID BIGINT        NOT NULL,
                    LocalPath NVARCHAR(500) NULL,
                    EbayUrl   NVARCHAR(500) NULL,
                    SortOrder INT           NULL DEFAULT 0,
                    DateAdded DATETIME      NOT NULL DEFAULT GETDATE(),
                    FOREIGN KEY (ListingID) REFERENCES dbo.Listing(ListingID)
                );
                CREATE INDEX IX_Pictures_ListingID ON dbo.Pictures(ListingID);
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Metadata' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Metadata (
                    MetadataID INT IDENTITY(1,1) PRIMARY KEY,
                    Type       NVARCHAR(50)  NOT NULL,
                    KeyName    NVARCHAR(255) NOT NULL,
                    Value      NVARCHAR(255) NULL,
                    ExtraData  NVARCHAR(MAX) NULL
                );
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='GridLayouts' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.GridLayouts (
                    LayoutID    INT IDENTITY(1,1) PRIMARY KEY,
                    UserID      INT           NOT NULL,
                    LayoutName  NVARCHAR(100) NOT NULL,
                    ColumnsJSON NVARCHAR(MAX) NOT NULL,
                    FOREIGN KEY (UserID) REFERENCES dbo.Users(UserID)
                );
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Settings' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Settings (
                    SettingID INT IDENTITY(1,1) PRIMARY KEY,
                    UserID    INT           NOT NULL,
                    KeyName   NVARCHAR(255) NOT NULL,
                    Value     NVARCHAR(MAX) NULL,
                    FOREIGN KEY (UserID) REFERENCES dbo.Users(UserID)
                );
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ItemSpecifics' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.ItemSpecifics (
                    SpecificID INT IDENTITY(1,1) PRIMARY KEY,
                    ListingID  BIGINT        NOT NULL,
                    Name       NVARCHAR(255) NOT NULL,
                    Value      NVARCHAR(255) NOT NULL,
                    FOREIGN KEY (ListingID) REFERENCES dbo.Listing(ListingID)
                );
            END",
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ListingImages' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.ListingImages (
                    ImageID   INT IDENTITY(1,1) PRIMARY KEY,
                    ListingID BIGINT        NOT NULL,
                    Url       NVARCHAR(MAX) NOT NULL,
                    SortOrder INT           NOT NULL DEFAULT 0,
                    FOREIGN KEY (ListingID) REFERENCES dbo.Listing(ListingID)
                );
                CREATE INDEX IX_ListingImages_ListingID ON dbo.ListingImages(ListingID);
            END",

            // ---------------------------------------------------------------
            // SalesOrders — orders synced from eBay, one row per line item
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.SalesOrders (
                    OrderID              INT IDENTITY(1,1) PRIMARY KEY,
                    UserID               INT           NOT NULL,
                    AccountID            INT           NOT NULL,   -- NEW
                    EbayOrderNumber      NVARCHAR(100) NOT NULL,
                    EbayItemId           NVARCHAR(100) NOT NULL DEFAULT '',
                    ListingID            BIGINT        NULL,
                    ItemTitle            NVARCHAR(255) NULL,
                    ItemImageUrl         NVARCHAR(500) NULL,
                    Sku                  NVARCHAR(100) NULL,
                    Quantity             INT           NOT NULL DEFAULT 1,
                    ItemPrice            DECIMAL(10,2) NOT NULL DEFAULT 0,
                    ShippingPrice        DECIMAL(10,2) NOT NULL DEFAULT 0,
                    EbayFee              DECIMAL(10,2) NOT NULL DEFAULT 0,
                    PaymentProcessingFee DECIMAL(10,2) NOT NULL DEFAULT 0,
                    PromotedListingFee   DECIMAL(10,2) NOT NULL DEFAULT 0,
                    TotalAmount          DECIMAL(10,2) NOT NULL DEFAULT 0,
                    Currency             NVARCHAR(10)  NOT NULL DEFAULT 'USD',
                    Status               NVARCHAR(50)  NULL,
                    OrderDate            DATETIME      NULL,
                    PaidDate             DATETIME      NULL,
                    ShippedDate          DATETIME      NULL,
                    TrackingNumber       NVARCHAR(100) NULL,
                    Carrier              NVARCHAR(100) NULL,
                    BuyerUsername        NVARCHAR(100) NULL,
                    BuyerName            NVARCHAR(200) NULL,
                    BuyerEmail           NVARCHAR(200) NULL,
                    BuyerPhone           NVARCHAR(50)  NULL,
                    BuyerFeedbackScore   INT           NOT NULL DEFAULT 0,
                    ShipToStreet         NVARCHAR(300) NULL,
                    ShipToCity           NVARCHAR(100) NULL,
                    ShipToState          NVARCHAR(100) NULL,
                    ShipToZip            NVARCHAR(20)  NULL,
                    ShipToCountry        NVARCHAR(100) NULL,
                    LastSyncedAt         DATETIME      NULL,
                    CreatedAt            DATETIME      NOT NULL DEFAULT GETDATE(),
                    UpdatedAt            DATETIME      NOT NULL DEFAULT GETDATE(),
                    -- Unique per line item: same order can have multiple items
                    CONSTRAINT UQ_SalesOrders_LineItem UNIQUE (UserID, AccountID, EbayOrderNumber, EbayItemId),
                    FOREIGN KEY (UserID) REFERENCES dbo.Users(UserID)
                );
                CREATE INDEX IX_SalesOrders_Account   ON dbo.SalesOrders(UserID, AccountID);
                CREATE INDEX IX_SalesOrders_OrderDate ON dbo.SalesOrders(OrderDate);
                CREATE INDEX IX_SalesOrders_Status    ON dbo.SalesOrders(Status);
            END",

            // ---------------------------------------------------------------
            // Variations / VariationSpecifics — for multi-variant listings
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Variations' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.Variations (
                    VariationID INT IDENTITY(1,1) PRIMARY KEY,
                    ListingID   BIGINT        NOT NULL,
                    SKU         NVARCHAR(100) NULL,
                    Price       DECIMAL(10,2) NULL,
                    Quantity    INT           NULL,
                    FOREIGN KEY (ListingID) REFERENCES dbo.Listing(ListingID)
                );
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='VariationSpecifics' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.VariationSpecifics (
                    VariationSpecificID INT IDENTITY(1,1) PRIMARY KEY,
                    VariationID         INT           NOT NULL,
                    Name                NVARCHAR(255) NOT NULL,
                    Value               NVARCHAR(255) NOT NULL,
                    FOREIGN KEY (VariationID) REFERENCES dbo.Variations(VariationID)
                );
            END",

            // Drop old ImportCheckpoint if it has no AccountID
            @"IF EXISTS (
                SELECT * FROM sysobjects WHERE name='ImportCheckpoint' AND xtype='U'
            )
            AND NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'ImportCheckpoint' AND COLUMN_NAME = 'AccountID'
            )
            BEGIN
                DROP TABLE dbo.ImportCheckpoint;
            END",

            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ImportCheckpoint' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.ImportCheckpoint (
                    UserID     INT          NOT NULL,
                    AccountID  INT          NOT NULL,
                    EbayItemId NVARCHAR(50) NOT NULL,
                    ListingId  BIGINT       NOT NULL,
                    NeedsDesc  BIT          NOT NULL DEFAULT 1,
                    CreatedAt  DATETIME     NOT NULL DEFAULT GETDATE(),
                    PRIMARY KEY (UserID, AccountID, EbayItemId)
                );
            END",

            // ---------------------------------------------------------------
            // UserSyncState — per-account sync watermarks (listings, orders,
            // store categories) persisted across sessions.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='UserSyncState' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.UserSyncState (
                    UserId            INT       NOT NULL,
                    AccountId         INT       NOT NULL,
                    LastSyncedAt      DATETIME2 NULL,
                    LastOrderSyncedAt DATETIME2 NULL,
                    LastStoreSyncedAt DATETIME2 NULL,
                    CONSTRAINT PK_UserSyncState PRIMARY KEY (UserId, AccountId),
                    CONSTRAINT FK_UserSyncState_Account
                        FOREIGN KEY (AccountId) REFERENCES dbo.EbayAccounts(AccountID)
                );
            END",

            // Fix-up for installs that already have UserSyncState from the
            // earlier two-column revision (LastSyncedAt only).  Adds the two
            // new columns idempotently — same pattern used by every column
            // addition in this file.
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v13-usersynstate-order-store-cols'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='UserSyncState' AND xtype='U')
            BEGIN
                IF NOT EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = 'UserSyncState' AND COLUMN_NAME = 'LastOrderSyncedAt'
                )
                    ALTER TABLE dbo.UserSyncState ADD LastOrderSyncedAt DATETIME2 NULL;

                IF NOT EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = 'UserSyncState' AND COLUMN_NAME = 'LastStoreSyncedAt'
                )
                    ALTER TABLE dbo.UserSyncState ADD LastStoreSyncedAt DATETIME2 NULL;

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v13-usersynstate-order-store-cols');
            END",

            // ---------------------------------------------------------------
            // v1: Fix order statuses that were incorrectly stored as
            //     'Awaiting Payment' when they should have a shipped/awaiting-
            //     shipment status instead.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM dbo.SchemaVersions WHERE Version = 'v1-fix-order-statuses')
             AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                UPDATE dbo.SalesOrders
                SET    Status    = 'Awaiting Shipment',
                       UpdatedAt = GETDATE()
                WHERE  Status = 'Awaiting Payment'
                  AND  (TrackingNumber IS NULL OR TrackingNumber = '');

                UPDATE dbo.SalesOrders
                SET    Status    = 'Shipped',
                       UpdatedAt = GETDATE()
                WHERE  Status = 'Awaiting Payment'
                  AND  TrackingNumber IS NOT NULL
                  AND  TrackingNumber <> '';

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v1-fix-order-statuses');
            END",

            // ---------------------------------------------------------------
            // COLUMN-ADD MIGRATIONS — these run AFTER the CREATE TABLE steps.
            // They fix up existing databases created before these columns existed.
            // Each step is independent and guarded so it runs exactly once
            // per database, using SchemaVersions to track completion.
            //
            // IMPORTANT — THE BUG THIS CODE ALSO PREVENTS:
            // Because NULL comparisons in SQL are always "unknown" (neither true
            // nor false), any query that filters listings with
            //     WHERE AccountID = 3
            // will silently skip every Listing row that still has AccountID = NULL.
            // The v7 backfill below sets existing NULLs to the default account
            // (AccountID = 1) so that older listings remain visible after the
            // migration.
            // ---------------------------------------------------------------

            // v2: Add AccountID column to Listing
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v2-listing-accountid'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
            AND NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'Listing' AND COLUMN_NAME = 'AccountID'
            )
            BEGIN
                ALTER TABLE dbo.Listing ADD AccountID INT NULL;
                CREATE INDEX IX_Listing_Account ON dbo.Listing(UserID, AccountID);
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v2-listing-accountid');
            END",

            // v3: Add AccountID column to SalesOrders
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v3-salesorders-accountid'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            AND NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'SalesOrders' AND COLUMN_NAME = 'AccountID'
            )
            BEGIN
                ALTER TABLE dbo.SalesOrders ADD AccountID INT NULL;
                CREATE INDEX IX_SalesOrders_Account ON dbo.SalesOrders(UserID, AccountID);
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v3-salesorders-accountid');
            END",

            // v4: Add AccountID column to BusinessPolicies
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v4-policies-accountid'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='BusinessPolicies' AND xtype='U')
            AND NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'BusinessPolicies' AND COLUMN_NAME = 'AccountID'
            )
            BEGIN
                ALTER TABLE dbo.BusinessPolicies ADD AccountID INT NULL;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v4-policies-accountid');
            END",

            // v5: Add AccountID column to StoreCategories
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v5-storecats-accountid'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='StoreCategories' AND xtype='U')
            AND NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'StoreCategories' AND COLUMN_NAME = 'AccountID'
            )
            BEGIN
                ALTER TABLE dbo.StoreCategories ADD AccountID INT NOT NULL DEFAULT 0;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v5-storecats-accountid');
            END",

            // v6: Add LastError to Listing
            @"IF NOT EXISTS (
                SELECT * FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.Listing') AND name = 'LastError'
            )
            BEGIN
                ALTER TABLE dbo.Listing ADD LastError NVARCHAR(MAX) NULL;
            END",

            // v7: Backfill AccountID=1 for Listing rows that still have NULL.
            //     Any Listing created before the migration has AccountID = NULL,
            //     so a query filtering WHERE AccountID = <current account ID>
            //     silently skips all of them.  Setting them to 1 makes them visible.
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v7-listing-accountid-backfill'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
            BEGIN
                UPDATE dbo.Listing SET AccountID = 1 WHERE AccountID IS NULL;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v7-listing-accountid-backfill');
            END",
 
            // v8: Backfill AccountID=1 for SalesOrders rows that still have NULL.
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v8-salesorders-accountid-backfill'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                UPDATE dbo.SalesOrders SET AccountID = 1 WHERE AccountID IS NULL;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v8-salesorders-accountid-backfill');
            END",
 
            // v9: Backfill AccountID=1 for BusinessPolicies rows that still have NULL.
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v9-policies-accountid-backfill'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='BusinessPolicies' AND xtype='U')
            BEGIN
                UPDATE dbo.BusinessPolicies SET AccountID = 1 WHERE AccountID IS NULL;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v9-policies-accountid-backfill');
            END",

            // ---------------------------------------------------------------
            // SEED DATA — runs only on a brand-new database (no users exist yet).
            // Creates the default user and the built-in folder structure.
            // ---------------------------------------------------------------

            // Seed: create Default user on first run
            @"IF NOT EXISTS (SELECT 1 FROM dbo.Users)
            BEGIN
                INSERT INTO dbo.Users (Email, DisplayName)
                VALUES (NULL, 'Default');
            END",

            // Seed: create all built-in folders for the default user (first time only).
            @"IF NOT EXISTS (SELECT * FROM dbo.Folders) AND EXISTS (SELECT * FROM dbo.Users)
            BEGIN
                DECLARE @uid INT = (SELECT MIN(UserID) FROM dbo.Users);
                INSERT INTO dbo.Folders
                    (FolderName, SQLWhereClause, SortOrder, DisplayColumns, UserID)
                VALUES
                    ('All Listings',    '1=1',                                     'UpdatedAt DESC', 'ListingID, Title, Price, Quantity, UpdatedAt', @uid),
                    ('Work In Progress','IsSynced = 0 AND EbayItemId IS NULL',     'UpdatedAt DESC', 'ListingID, Title, Price, UpdatedAt',           @uid),
                    ('Scheduled',       'IsSynced = 0 AND EbayItemId IS NOT NULL', 'UpdatedAt DESC', 'ListingID, Title, Price, UpdatedAt',           @uid),
                    ('Active',          'IsSynced = 1 AND EbayItemId IS NOT NULL', 'UpdatedAt DESC', 'ListingID, Title, Price, Quantity, UpdatedAt', @uid),
                    ('Sold',            'Quantity = 0 AND EbayItemId IS NOT NULL', 'UpdatedAt DESC', 'ListingID, Title, Price, UpdatedAt',           @uid),
                    ('Ended',           'IsSynced = 0 AND EbayItemId IS NOT NULL', 'Title ASC',      'ListingID, Title, Price, UpdatedAt',           @uid),
                    ('Deleted',         '1=2',                                     'Title ASC',      'ListingID, Title, Price, UpdatedAt',           @uid),
                    ('Archived',        '1=2',                                     'Title ASC',      'ListingID, Title, Price, UpdatedAt',           @uid),
                    ('Error',           'LastError IS NOT NULL',                   'UpdatedAt DESC', 'ListingID, Title, Price, UpdatedAt',           @uid);
            END",

            // Add the "Error" folder to existing local databases only if it is
            // missing. Safe to rerun on every launch.
            @"IF NOT EXISTS (SELECT * FROM dbo.Folders WHERE FolderName = 'Error')
            AND EXISTS (SELECT * FROM dbo.Users)
            BEGIN
                DECLARE @uid2 INT = (SELECT MIN(UserID) FROM dbo.Users);
                INSERT INTO dbo.Folders
                    (FolderName, SQLWhereClause, SortOrder, DisplayColumns, UserID)
                VALUES
                    ('Error', 'LastError IS NOT NULL', 'UpdatedAt DESC',
                     'ListingID, Title, Price, UpdatedAt', @uid2);
            END",

            // ---------------------------------------------------------------
            // EbayMetadataCache — cached eBay metadata (JSON) per metadata type
            // so it survives app restarts.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='EbayMetadataCache' AND xtype='U')
            BEGIN
                CREATE TABLE dbo.EbayMetadataCache (
                    MetadataType  NVARCHAR(100) NOT NULL PRIMARY KEY,
                    JsonData      NVARCHAR(MAX) NOT NULL,
                    LastUpdated   DATETIME2     NOT NULL
                );
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v10-ebay-metadata-cache');
            END",

            // ---------------------------------------------------------------
            // Add ApiOrigin to Listing
            // 'Trading' = synced via eBay Trading API
            // 'Feed'    = synced via eBay Feed API
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.Listing') AND name = 'ApiOrigin'
            )
            BEGIN
                ALTER TABLE dbo.Listing ADD ApiOrigin NVARCHAR(50) NULL;
            END",

            // ---------------------------------------------------------------
            // Add LastSyncedAt to Listing
            // Tracks when each listing row was last synced, separate from
            // UpdatedAt.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.Listing') AND name = 'LastSyncedAt'
            )
            BEGIN
                ALTER TABLE dbo.Listing ADD LastSyncedAt DATETIME2 NULL;
            END",

            // ---------------------------------------------------------------
            // v15: Unique filtered index on (EbayItemId, AccountID) in Listing.
            // Runs once, tracked in SchemaVersions.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (SELECT * FROM dbo.SchemaVersions WHERE Version = 'v15-listing-ebayitemid-unique')
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
            BEGIN
                CREATE UNIQUE INDEX UX_Listing_EbayItemId_AccountID
                    ON dbo.Listing (EbayItemId, AccountID)
                    WHERE EbayItemId IS NOT NULL AND EbayItemId <> '';
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v15-listing-ebayitemid-unique');
            END",

            // ---------------------------------------------------------------
            // v14: Add AccountID to ItemLocations so locations are scoped
            // per account.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v14-itemlocations-accountid'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='ItemLocations' AND xtype='U')
            AND NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'ItemLocations' AND COLUMN_NAME = 'AccountID'
            )
            BEGIN
                ALTER TABLE dbo.ItemLocations ADD AccountID INT NULL;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v14-itemlocations-accountid');
            END",

            // ---------------------------------------------------------------
            // v16: Backfill PostalCode, Country, ItemLocation on Listing rows
            //     that have an ItemLocationId but are missing the flat
            //     location columns, deriving them from the joined
            //     ItemLocations row.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v16-listing-location-backfill'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing'        AND xtype='U')
            AND EXISTS (SELECT * FROM sysobjects WHERE name='ItemLocations'  AND xtype='U')
            BEGIN
                UPDATE l
                SET    l.PostalCode   = il.PostalCode,
                       l.Country      = il.Country,
                       l.ItemLocation = il.LocationName
                FROM   dbo.Listing       l
                JOIN   dbo.ItemLocations il ON il.LocationID = l.ItemLocationId
                WHERE  l.ItemLocationId IS NOT NULL
                  AND  (l.PostalCode IS NULL OR l.PostalCode = '')
                  AND  il.PostalCode IS NOT NULL
                  AND  il.PostalCode <> '';

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v16-listing-location-backfill');
            END",

            // ---------------------------------------------------------------
            // Add ScheduledAt to Listing
            //      Stores the UTC datetime for scheduled listings.
            //      NULL = not a scheduled listing.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM sys.columns
                WHERE  object_id = OBJECT_ID('dbo.Listing') AND name = 'ScheduledAt'
            )
            BEGIN
                ALTER TABLE dbo.Listing ADD ScheduledAt DATETIME2 NULL;
            END",

            // ---------------------------------------------------------------
            // v18: Re-stamp PostalCode, Country, ItemLocation from ItemLocations
            //      for Listing rows that still have no PostalCode.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v18-listing-location-restamp'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing'       AND xtype='U')
            AND EXISTS (SELECT * FROM sysobjects WHERE name='ItemLocations' AND xtype='U')
            BEGIN
                UPDATE l
                SET    l.PostalCode   = il.PostalCode,
                       l.Country      = il.Country,
                       l.ItemLocation = il.LocationName
                FROM   dbo.Listing       l
                JOIN   dbo.ItemLocations il ON il.LocationID = l.ItemLocationId
                WHERE  l.ItemLocationId IS NOT NULL
                  AND  (l.PostalCode IS NULL OR l.PostalCode = '')
                  AND   il.PostalCode IS NOT NULL
                  AND   il.PostalCode <> '';

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v18-listing-location-restamp');
            END",

            // ---------------------------------------------------------------
            // v19: Rename legacy SalesOrders columns to the names the
            //      application uses.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v19-salesorders-rename-cols'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='Title')
                AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='ItemTitle')
                    EXEC sp_rename 'dbo.SalesOrders.Title', 'ItemTitle', 'COLUMN';

                IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='SalePrice')
                AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='ItemPrice')
                    EXEC sp_rename 'dbo.SalesOrders.SalePrice', 'ItemPrice', 'COLUMN';

                IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='QuantitySold')
                AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='Quantity')
                    EXEC sp_rename 'dbo.SalesOrders.QuantitySold', 'Quantity', 'COLUMN';

                IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='ShippingCost')
                AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='ShippingPrice')
                    EXEC sp_rename 'dbo.SalesOrders.ShippingCost', 'ShippingPrice', 'COLUMN';

                IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='ShippingCarrier')
                AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='Carrier')
                    EXEC sp_rename 'dbo.SalesOrders.ShippingCarrier', 'Carrier', 'COLUMN';

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v19-salesorders-rename-cols');
            END",

            // ---------------------------------------------------------------
            // v20: Add buyer name, image URL and fee columns to SalesOrders
            //      where they are missing.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v20-salesorders-add-cols'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='BuyerName')
                    ALTER TABLE dbo.SalesOrders ADD BuyerName NVARCHAR(200) NULL;

                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='ItemImageUrl')
                    ALTER TABLE dbo.SalesOrders ADD ItemImageUrl NVARCHAR(500) NULL;

                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='EbayFee')
                    ALTER TABLE dbo.SalesOrders ADD EbayFee DECIMAL(10,2) NOT NULL DEFAULT 0;

                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='PaymentProcessingFee')
                    ALTER TABLE dbo.SalesOrders ADD PaymentProcessingFee DECIMAL(10,2) NOT NULL DEFAULT 0;

                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='SalesOrders' AND COLUMN_NAME='PromotedListingFee')
                    ALTER TABLE dbo.SalesOrders ADD PromotedListingFee DECIMAL(10,2) NOT NULL DEFAULT 0;

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v20-salesorders-add-cols');
            END",

            // ---------------------------------------------------------------
            // Add LastOrderSyncedAt to EbayAccounts
            // Tracks when orders were last synced for an account.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE  object_id = OBJECT_ID('dbo.EbayAccounts')
                  AND  name = 'LastOrderSyncedAt'
            )
            BEGIN
                ALTER TABLE dbo.EbayAccounts ADD LastOrderSyncedAt DATETIME NULL;
            END",

            // ---------------------------------------------------------------
            // v22: Add City and State columns to ItemLocations.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v22-itemlocations-city-state'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='ItemLocations' AND xtype='U')
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                               WHERE TABLE_NAME='ItemLocations' AND COLUMN_NAME='City')
                    ALTER TABLE dbo.ItemLocations ADD City NVARCHAR(100) NULL;

                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                               WHERE TABLE_NAME='ItemLocations' AND COLUMN_NAME='State')
                    ALTER TABLE dbo.ItemLocations ADD State NVARCHAR(100) NULL;

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v22-itemlocations-city-state');
            END",

            // ---------------------------------------------------------------
            // v23: Index on (UserID, AccountID, IsSynced) for listing queries,
            // created only if no index of that name exists yet.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v23-listing-issynced-index'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
            BEGIN
                IF NOT EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'IX_Listing_IsSynced'
                      AND object_id = OBJECT_ID('dbo.Listing')
                )
                    CREATE INDEX IX_Listing_IsSynced
                        ON dbo.Listing (UserID, AccountID, IsSynced)
                        INCLUDE (Title, Price, Status);

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v23-listing-issynced-index');
            END",

            // v24: Mark listings that exist on eBay as synced.
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v24-issynced-backfill'
            )
            BEGIN
                UPDATE Listing
                SET    IsSynced  = 1
                WHERE  Status    IN ('Active', 'Ended', 'Completed')
                  AND  EbayItemId IS NOT NULL
                  AND  EbayItemId <> ''
                  AND  IsSynced  = 0;

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v24-issynced-backfill');
            END",
 
            // v25: Add LastNewListingCheckAt to EbayAccounts
            @"IF NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE  object_id = OBJECT_ID('dbo.EbayAccounts')
                  AND  name = 'LastNewListingCheckAt'
            )
            BEGIN
                ALTER TABLE dbo.EbayAccounts ADD LastNewListingCheckAt DATETIME NULL;
            END",

            // ---------------------------------------------------------------
            // v27: Make Reason part of the SyncCooldowns primary key, so one
            // account can hold several cooldowns with different reasons.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v27-synccooldowns-reason-pk'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SyncCooldowns' AND xtype='U')
            BEGIN
                UPDATE dbo.SyncCooldowns SET Reason = 'Default' WHERE Reason IS NULL;

                IF EXISTS (
                    SELECT 1 FROM sys.columns
                    WHERE object_id = OBJECT_ID('dbo.SyncCooldowns')
                      AND name = 'Reason'
                      AND is_nullable = 1
                )
                    ALTER TABLE dbo.SyncCooldowns ALTER COLUMN Reason NVARCHAR(512) NOT NULL;

                DECLARE @pkName NVARCHAR(128);
                SELECT @pkName = kc.name
                  FROM sys.key_constraints kc
                 WHERE kc.parent_object_id = OBJECT_ID('dbo.SyncCooldowns')
                   AND kc.type = 'PK';

                IF @pkName IS NOT NULL
                    EXEC('ALTER TABLE dbo.SyncCooldowns DROP CONSTRAINT [' + @pkName + ']');

                IF NOT EXISTS (
                    SELECT 1 FROM sys.key_constraints
                    WHERE parent_object_id = OBJECT_ID('dbo.SyncCooldowns')
                      AND name = 'PK_SyncCooldowns_User_Account_Reason'
                )
                    ALTER TABLE dbo.SyncCooldowns
                    ADD CONSTRAINT PK_SyncCooldowns_User_Account_Reason
                    PRIMARY KEY (UserID, AccountID, Reason);

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v27-synccooldowns-reason-pk');
            END",

            // ---------------------------------------------------------------
            // v26: Multi-item orders — dedupe legacy rows, backfill
            // EbayItemId, and make the unique key per line item.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v26-salesorders-multiitem-fix'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                PRINT 'Applying migration v26: Multi-item order fix...';

                -- STEP 1: Deduplicate existing orders
                -- Keep only the most recent row per (UserID, AccountID, EbayOrderNumber)
                -- when EbayItemId is NULL or empty (legacy data from old syncs)
                WITH Ranked AS (
                    SELECT 
                        OrderID,
                        ROW_NUMBER() OVER (
                            PARTITION BY UserID, AccountID, EbayOrderNumber 
                            ORDER BY COALESCE(LastSyncedAt, UpdatedAt, CreatedAt) DESC, OrderID DESC
                        ) AS rn
                    FROM dbo.SalesOrders
                    WHERE EbayItemId IS NULL OR EbayItemId = ''
                )
                DELETE FROM dbo.SalesOrders
                WHERE OrderID IN (
                    SELECT OrderID FROM Ranked WHERE rn > 1
                );
                PRINT '  ✓ Deduplicated legacy orders with NULL EbayItemId';

                -- STEP 2: Backfill remaining NULL/empty EbayItemIds with stable fallback
                -- Use OrderID to ensure uniqueness (each row gets a different fallback)
                UPDATE dbo.SalesOrders
                SET EbayItemId = '_LEGACY_' + CAST(OrderID AS NVARCHAR)
                WHERE EbayItemId IS NULL OR EbayItemId = '';
                PRINT '  ✓ Backfilled NULL/empty EbayItemIds';

                -- STEP 3: Drop the old unique constraint if it exists
                IF EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'UQ_SalesOrders_Account'
                      AND object_id = OBJECT_ID('dbo.SalesOrders')
                )
                BEGIN
                    ALTER TABLE dbo.SalesOrders DROP CONSTRAINT UQ_SalesOrders_Account;
                    PRINT '  ✓ Dropped old constraint UQ_SalesOrders_Account';
                END

                -- Drop any other unique index on just EbayOrderNumber
                IF EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name LIKE 'UQ_SalesOrders%'
                      AND object_id = OBJECT_ID('dbo.SalesOrders')
                      AND is_unique = 1
                      AND index_id > 0
                )
                BEGIN
                    DECLARE @idxName NVARCHAR(128);
                    SELECT @idxName = name FROM sys.indexes
                    WHERE name LIKE 'UQ_SalesOrders%'
                      AND object_id = OBJECT_ID('dbo.SalesOrders')
                      AND is_unique = 1;
                    IF @idxName IS NOT NULL
                    BEGIN
                        EXEC('ALTER TABLE dbo.SalesOrders DROP CONSTRAINT ' + @idxName);
                        PRINT '  ✓ Dropped old unique constraint: ' + @idxName;
                    END
                END

                -- STEP 4: Add new unique constraint on (UserID, AccountID, EbayOrderNumber, EbayItemId)
                IF NOT EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'UQ_SalesOrders_LineItem'
                      AND object_id = OBJECT_ID('dbo.SalesOrders')
                )
                BEGIN
                    ALTER TABLE dbo.SalesOrders
                    ADD CONSTRAINT UQ_SalesOrders_LineItem
                    UNIQUE (UserID, AccountID, EbayOrderNumber, EbayItemId);
                    PRINT '  ✓ Added new constraint UQ_SalesOrders_LineItem';
                END

                -- STEP 5: Add index on EbayOrderNumber for fast GROUP BY queries
                IF NOT EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'IX_SalesOrders_EbayOrderNumber'
                      AND object_id = OBJECT_ID('dbo.SalesOrders')
                )
                BEGIN
                    CREATE INDEX IX_SalesOrders_EbayOrderNumber
                        ON dbo.SalesOrders (EbayOrderNumber)
                        INCLUDE (UserID, AccountID);
                    PRINT '  ✓ Added index IX_SalesOrders_EbayOrderNumber';
                END

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v26-salesorders-multiitem-fix');
                PRINT 'Migration v26 applied successfully.';
            END",

            // ---------------------------------------------------------------
            // v31: Add PackageLength, PackageWidth, PackageHeight, SellerNotes,
            //      and VatPercent to Listing where missing.
            // ---------------------------------------------------------------
            @"IF OBJECT_ID('dbo.Listing', 'U') IS NOT NULL
            BEGIN
                IF COL_LENGTH('dbo.Listing', 'PackageLength') IS NULL
                    ALTER TABLE dbo.Listing ADD PackageLength DECIMAL(10,2) NULL;
                IF COL_LENGTH('dbo.Listing', 'PackageWidth') IS NULL
                    ALTER TABLE dbo.Listing ADD PackageWidth DECIMAL(10,2) NULL;
                IF COL_LENGTH('dbo.Listing', 'PackageHeight') IS NULL
                    ALTER TABLE dbo.Listing ADD PackageHeight DECIMAL(10,2) NULL;
                IF COL_LENGTH('dbo.Listing', 'SellerNotes') IS NULL
                    ALTER TABLE dbo.Listing ADD SellerNotes NVARCHAR(MAX) NULL;
                IF COL_LENGTH('dbo.Listing', 'VatPercent') IS NULL
                    ALTER TABLE dbo.Listing ADD VatPercent DECIMAL(5,2) NULL;

                IF NOT EXISTS (SELECT 1 FROM dbo.SchemaVersions WHERE Version = 'v31-listing-editor-extra-fields')
                    INSERT INTO dbo.SchemaVersions (Version) VALUES ('v31-listing-editor-extra-fields');
            END",

            // ---------------------------------------------------------------
            // v29: Add IsArchived soft-archive flag to Listing.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE  object_id = OBJECT_ID('dbo.Listing')
                  AND  name = 'IsArchived'
            )
            BEGIN
                ALTER TABLE dbo.Listing ADD IsArchived BIT NOT NULL DEFAULT 0;
                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v29-listing-isarchived');
                PRINT 'Migration v29 applied: IsArchived added to Listing.';
            END",

            // ---------------------------------------------------------------
            // v27: Covering index for folder grid queries and an index for
            // EbayItemId lookups.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v27-listing-covering-index'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
            BEGIN
                -- INDEX 1: covering index for grid folder queries
                IF NOT EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'IX_Listing_Status_Covering'
                      AND object_id = OBJECT_ID('dbo.Listing')
                )
                BEGIN
                    CREATE INDEX IX_Listing_Status_Covering
                        ON dbo.Listing (UserID, AccountID, Status, ListingID)
                        INCLUDE (
                            EbayItemId, Title, SubTitle, Price, Quantity, QuantityToList, Sku,
                            ConditionID, ConditionName, ConditionDescription,
                            CategoryID, CategoryName, EbayCategoryId, EbayCategoryName,
                            StoreCategoryID, StoreCategoryName,
                            ShippingPolicyId, ShippingPolicyName,
                            PaymentPolicyId,  PaymentPolicyName,
                            ReturnPolicyId,   ReturnPolicyName,
                            ListingType, ListingDuration, Currency,
                            BestOfferEnabled, AutoAcceptPercent, AutoRejectPercent,
                            BuyItNowPrice, ReservePrice,
                            BestOfferAutoAcceptPrice, MinimumBestOfferPrice,
                            Country, PostalCode, DispatchTimeMax,
                            WeightLbs, WeightOz,
                            ItemLocation, ItemLocationCity, ItemLocationState, ItemLocationId,
                            CrossBorderTrade, CharityId, DonationPercent,
                            OfferId, IsArchived, ScheduledAt,
                            CreatedAt, UpdatedAt, IsSynced
                        );
                    PRINT '  v27: Created IX_Listing_Status_Covering';
                END

                -- INDEX 2: fast EbayItemId lookups (sync duplicate-checks)
                IF NOT EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'IX_Listing_EbayItemId'
                      AND object_id = OBJECT_ID('dbo.Listing')
                )
                BEGIN
                    CREATE INDEX IX_Listing_EbayItemId
                        ON dbo.Listing (UserID, AccountID, EbayItemId)
                        WHERE EbayItemId IS NOT NULL;
                    PRINT '  v27: Created IX_Listing_EbayItemId';
                END

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v27-listing-covering-index');
                PRINT 'Migration v27 applied successfully.';
            END",

            // ---------------------------------------------------------------
            // v26b: Backfill empty SalesOrders.EbayItemId values, make the
            // column NOT NULL and give it a default.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v26b-salesorders-backfill-itemid'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                -- Backfill NULL/empty EbayItemIds with a fallback value
                -- Use OrderID to ensure uniqueness per row
                UPDATE dbo.SalesOrders
                SET EbayItemId = '_LEGACY_' + CAST(OrderID AS NVARCHAR)
                WHERE EbayItemId IS NULL OR EbayItemId = '';

                -- Make EbayItemId NOT NULL with default (for new inserts)
                -- Only if it's currently nullable
                IF EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = 'SalesOrders'
                      AND COLUMN_NAME = 'EbayItemId'
                      AND IS_NULLABLE = 'YES'
                )
                BEGIN
                    ALTER TABLE dbo.SalesOrders
                    ALTER COLUMN EbayItemId NVARCHAR(100) NOT NULL;
                END

                -- Add default constraint if not exists
                IF NOT EXISTS (
                    SELECT * FROM sys.default_constraints
                    WHERE parent_object_id = OBJECT_ID('dbo.SalesOrders')
                      AND parent_column_id = (
                          SELECT column_id FROM sys.columns
                          WHERE object_id = OBJECT_ID('dbo.SalesOrders')
                            AND name = 'EbayItemId'
                      )
                )
                BEGIN
                    ALTER TABLE dbo.SalesOrders
                    ADD CONSTRAINT DF_SalesOrders_EbayItemId DEFAULT '' FOR EbayItemId;
                END

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v26b-salesorders-backfill-itemid');
            END",

            // ---------------------------------------------------------------
            // v26c: Remove _LEGACY_ rows and duplicate line items.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v26c-salesorders-dedup'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                -- Step 1: Delete all _LEGACY_ rows (they are artifacts from v26b backfill)
                DELETE FROM dbo.SalesOrders
                WHERE EbayItemId LIKE '_LEGACY_%';

                -- Step 2: Delete duplicate rows, keeping only the most recent per unique key
                WITH Duplicates AS (
                    SELECT 
                        OrderID,
                        ROW_NUMBER() OVER (
                            PARTITION BY UserID, AccountID, EbayOrderNumber, EbayItemId
                            ORDER BY LastSyncedAt DESC, OrderID DESC
                        ) AS rn
                    FROM dbo.SalesOrders
                )
                DELETE FROM dbo.SalesOrders
                WHERE OrderID IN (SELECT OrderID FROM Duplicates WHERE rn > 1);

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v26c-salesorders-dedup');
            END",

            // ---------------------------------------------------------------
            // v26c (legacy): Keep one row per line item, preferring non-legacy
            // and most recently synced rows.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v26c-salesorders-dedup-legacy'
            )
            AND EXISTS (SELECT * FROM sysobjects WHERE name='SalesOrders' AND xtype='U')
            BEGIN
                -- Create a CTE that finds duplicate line items (same UserID, AccountID, EbayOrderNumber, EbayItemId)
                -- and marks the oldest legacy rows for deletion, keeping the newest row.
                WITH RankedRows AS (
                    SELECT 
                        OrderID,
                        UserID,
                        AccountID,
                        EbayOrderNumber,
                        EbayItemId,
                        ROW_NUMBER() OVER (
                            PARTITION BY UserID, AccountID, EbayOrderNumber, EbayItemId
                            ORDER BY 
                                -- Prefer non-legacy rows (real eBay itemIds or fallback IDs)
                                CASE WHEN EbayItemId LIKE '_LEGACY_%' THEN 1 ELSE 0 END,
                                -- Then prefer the most recently synced row
                                LastSyncedAt DESC,
                                -- Finally prefer the highest OrderID (newest)
                                OrderID DESC
                        ) AS rn
                    FROM dbo.SalesOrders
                )
                DELETE FROM dbo.SalesOrders
                WHERE OrderID IN (
                    SELECT OrderID FROM RankedRows WHERE rn > 1
                );

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v26c-salesorders-dedup-legacy');
            END",

            // ---------------------------------------------------------------
            // v34: "Picture Errors" folder with a "Needs Sync" child folder,
            // plus an index for active unsynced listings.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v34-needs-sync-folder')
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Folders' AND xtype='U')
            BEGIN
                DECLARE @pictureErrorsId INT;

                SELECT TOP 1 @pictureErrorsId = FolderID
                FROM dbo.Folders
                WHERE FolderName = 'Picture Errors'
                  AND ParentFolderID IS NULL
                ORDER BY FolderID;

                IF @pictureErrorsId IS NULL
                BEGIN
                    INSERT INTO dbo.Folders
                        (FolderName, SQLWhereClause, SortOrder, DisplayColumns, ParentFolderID)
                    VALUES
                        ('Picture Errors',
                         'IsArchived = 0 AND HasGalleryPictureError = 1 AND Status NOT IN (''Completed'', ''Ended'')',
                         'UpdatedAt DESC',
                         'ListingID, Title, Price, Quantity, Status, UpdatedAt',
                         NULL);

                    SET @pictureErrorsId = SCOPE_IDENTITY();
                END

                IF NOT EXISTS (
                    SELECT 1 FROM dbo.Folders
                    WHERE FolderName = 'Needs Sync'
                      AND ParentFolderID = @pictureErrorsId)
                BEGIN
                    INSERT INTO dbo.Folders
                        (FolderName, SQLWhereClause, SortOrder, DisplayColumns, ParentFolderID)
                    VALUES
                        ('Needs Sync',
                         'IsArchived = 0 AND Status = ''Active'' AND IsSynced = 0 AND EbayItemId IS NOT NULL',
                         'UpdatedAt DESC',
                         'ListingID, Title, Price, Quantity, IsSynced, UpdatedAt',
                         @pictureErrorsId);
                END
                ELSE
                BEGIN
                    UPDATE dbo.Folders
                    SET SQLWhereClause = 'IsArchived = 0 AND Status = ''Active'' AND IsSynced = 0 AND EbayItemId IS NOT NULL',
                        SortOrder = 'UpdatedAt DESC',
                        DisplayColumns = 'ListingID, Title, Price, Quantity, IsSynced, UpdatedAt'
                    WHERE FolderName = 'Needs Sync'
                      AND ParentFolderID = @pictureErrorsId;
                END

                IF EXISTS (SELECT * FROM sysobjects WHERE name='Listing' AND xtype='U')
                AND NOT EXISTS (
                    SELECT * FROM sys.indexes
                    WHERE name = 'IX_Listing_ActiveUnsynced'
                      AND object_id = OBJECT_ID('dbo.Listing'))
                BEGIN
                    CREATE INDEX IX_Listing_ActiveUnsynced
                        ON dbo.Listing (UserID, AccountID, Status, IsSynced, UpdatedAt)
                        INCLUDE (EbayItemId, Title, Price, Quantity, IsArchived);
                END

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v34-needs-sync-folder');
            END",

            // ---------------------------------------------------------------
            // v35: Move "Needs Sync" to the root and keep a single copy.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v35-needs-sync-root-folder')
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Folders' AND xtype='U')
            BEGIN
                DECLARE @needsSyncWhere NVARCHAR(MAX) = 'IsArchived = 0 AND Status = ''Active'' AND IsSynced = 0 AND EbayItemId IS NOT NULL';
                DECLARE @needsSyncSort NVARCHAR(255) = 'UpdatedAt DESC';
                DECLARE @needsSyncCols NVARCHAR(MAX) = 'ListingID, Title, Price, Quantity, Status, IsSynced, UpdatedAt';
                DECLARE @keepNeedsSyncId INT;

                SELECT TOP 1 @keepNeedsSyncId = FolderID
                FROM dbo.Folders
                WHERE FolderName = 'Needs Sync'
                ORDER BY CASE WHEN ParentFolderID IS NULL THEN 0 ELSE 1 END, FolderID;

                IF @keepNeedsSyncId IS NULL
                BEGIN
                    INSERT INTO dbo.Folders
                        (FolderName, SQLWhereClause, SortOrder, DisplayColumns, ParentFolderID)
                    VALUES
                        ('Needs Sync', @needsSyncWhere, @needsSyncSort, @needsSyncCols, NULL);
                END
                ELSE
                BEGIN
                    UPDATE dbo.Folders
                    SET SQLWhereClause = @needsSyncWhere,
                        SortOrder = @needsSyncSort,
                        DisplayColumns = @needsSyncCols,
                        ParentFolderID = NULL
                    WHERE FolderID = @keepNeedsSyncId;

                    DELETE FROM dbo.Folders
                    WHERE FolderName = 'Needs Sync'
                      AND FolderID <> @keepNeedsSyncId;
                END

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v35-needs-sync-root-folder');
            END",

            // ---------------------------------------------------------------
            // v36: Rename "Needs Sync" to "Needs Syncing" and keep a single
            // root copy.
            // ---------------------------------------------------------------
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v36-needs-syncing-rename')
            AND EXISTS (SELECT * FROM sysobjects WHERE name='Folders' AND xtype='U')
            BEGIN
                DECLARE @needsSyncingWhere NVARCHAR(MAX) = 'IsArchived = 0 AND Status = ''Active'' AND IsSynced = 0 AND EbayItemId IS NOT NULL';
                DECLARE @needsSyncingSort NVARCHAR(255) = 'UpdatedAt DESC';
                DECLARE @needsSyncingCols NVARCHAR(MAX) = 'ListingID, Title, Price, Quantity, Status, IsSynced, UpdatedAt';
                DECLARE @keepNeedsSyncingId INT;

                SELECT TOP 1 @keepNeedsSyncingId = FolderID
                FROM dbo.Folders
                WHERE FolderName IN ('Needs Sync', 'Needs Syncing')
                ORDER BY CASE WHEN FolderName = 'Needs Sync' THEN 0 ELSE 1 END,
                         CASE WHEN ParentFolderID IS NULL THEN 0 ELSE 1 END,
                         FolderID;

                IF @keepNeedsSyncingId IS NULL
                BEGIN
                    INSERT INTO dbo.Folders
                        (FolderName, SQLWhereClause, SortOrder, DisplayColumns, ParentFolderID)
                    VALUES
                        ('Needs Syncing', @needsSyncingWhere, @needsSyncingSort, @needsSyncingCols, NULL);
                END
                ELSE
                BEGIN
                    UPDATE dbo.Folders
                    SET FolderName = 'Needs Syncing',
                        SQLWhereClause = @needsSyncingWhere,
                        SortOrder = @needsSyncingSort,
                        DisplayColumns = @needsSyncingCols,
                        ParentFolderID = NULL
                    WHERE FolderID = @keepNeedsSyncingId;

                    DELETE FROM dbo.Folders
                    WHERE FolderName IN ('Needs Sync', 'Needs Syncing')
                      AND FolderID <> @keepNeedsSyncingId;
                END

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v36-needs-syncing-rename');
            END",

            // v28: Normalize 'Ended' listing status to 'Completed'.
            @"IF NOT EXISTS (
                SELECT * FROM dbo.SchemaVersions WHERE Version = 'v28-normalize-ended-status'
            )
            BEGIN
                UPDATE dbo.Listing
                SET    Status = 'Completed'
                WHERE  Status = 'Ended';

                INSERT INTO dbo.SchemaVersions (Version) VALUES ('v28-normalize-ended-status');
            END"
        };
    }
}
