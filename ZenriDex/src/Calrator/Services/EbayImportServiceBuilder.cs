using System;
using System.Configuration;
using System.Data.SqlClient;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Builder pattern for creating configured EbayBulkImportService instances.
    /// Simplifies import service setup and provides defaults for different use cases.
    /// </summary>
    public class EbayImportServiceBuilder
    {
        private string _connectionString;
        private EbayAccountContext _accountContext;
        /// <summary>
        /// Defaults match AsMediumImport apart from the timeout, which stays unset.
        /// </summary>
        private int _pageSize = 200;
        private int _descBatchSize = 20;
        private int _minThrottleMs = 500;
        private int _maxThrottleMs = 5000;
        private int _retryAttempts = 3;
        private int _checkpointBatchSize = 50;
        private TimeSpan? _importTimeout;
        private Action<int, int, string> _onProgress;
        /// <summary>
        /// Handlers are attached to the service only in Build; setting one again replaces the
        /// earlier handler.
        /// </summary>
        private Action<string> _onError;
        private Action<string> _onStatusUpdate;
        private Action<string> _onApiQuotaUpdate;

        public static EbayImportServiceBuilder Create() => new EbayImportServiceBuilder();

        internal string ConnectionString => _connectionString;

        /// <summary>
        /// Configures the service to use a connection string from app.config.
        /// </summary>
        public EbayImportServiceBuilder WithConnectionString(string name)
        {
            // Throws at once for an unknown name rather than failing later in Build.
            var connStr = ConfigurationManager.ConnectionStrings[name];
            if (connStr == null)
                throw new ConfigurationErrorsException($"Connection string '{name}' not found in app.config");
            _connectionString = connStr.ConnectionString;
            return this;
        }

        /// <summary>
        /// Configures the service with a custom connection string.
        /// </summary>
        public EbayImportServiceBuilder WithConnectionString(string server, string database, string userId, string password)
        {
            // Null parts become empty strings, so a null argument does not throw here; Build
            // checks only that the result is non-empty.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server ?? string.Empty,
                InitialCatalog = database ?? string.Empty,
                UserID = userId ?? string.Empty,
                Password = password ?? string.Empty,
                MaxPoolSize = 20,
                MinPoolSize = 5
            };
            _connectionString = builder.ConnectionString;
            return this;
        }

        /// <summary>
        /// Configures the service for local development with Windows authentication.
        /// </summary>
        public EbayImportServiceBuilder WithLocalTrustedConnection(string database)
        {
            // The database name is inserted as given, unescaped, so a name containing ";" changes
            // the connection string.
            _connectionString = $"Server=(local);Database={database};Integrated Security=true;" +
                               $"Max Pool Size=10;Min Pool Size=2;";
            return this;
        }

        /// <summary>
        /// Sets the eBay account to import for (user + account pair).
        /// </summary>
        public EbayImportServiceBuilder ForAccount(int userId, int accountId)
        {
            // Unlike the overload taking a context, this always builds a new context and never
            // throws for null.
            _accountContext = new EbayAccountContext(userId, accountId);
            return this;
        }

        /// <summary>
        /// Sets the eBay account context directly.
        /// </summary>
        public EbayImportServiceBuilder ForAccount(EbayAccountContext context)
        {
            _accountContext = context ?? throw new ArgumentNullException(nameof(context));
            return this;
        }

        /// <summary>
        /// Configures optimized settings for small imports (fewer than 1,000 orders).
        /// </summary>
        public EbayImportServiceBuilder AsSmallImport()
        {
            // Calling a preset overwrites all tuning values set before it; call presets first and
            // individual With methods after.
            _pageSize = 200;
            _descBatchSize = 20;
            _minThrottleMs = 300;
            _maxThrottleMs = 2000;
            _retryAttempts = 3;
            _checkpointBatchSize = 50;
            _importTimeout = TimeSpan.FromMinutes(30);
            return this;
        }

        /// <summary>
        /// Configures optimized settings for medium imports (1,000-10,000 orders).
        /// </summary>
        public EbayImportServiceBuilder AsMediumImport()
        {
            _pageSize = 200;
            _descBatchSize = 20;
            _minThrottleMs = 500;
            _maxThrottleMs = 5000;
            _retryAttempts = 3;
            _checkpointBatchSize = 50;
            _importTimeout = TimeSpan.FromHours(2);
            return this;
        }

        /// <summary>
        /// Configures settings for large imports (10,000-50,000 orders).
        /// </summary>
        public EbayImportServiceBuilder AsLargeImport()
        {
            _pageSize = 200;
            _descBatchSize = 10; // Smaller batches to avoid quota issues
            _minThrottleMs = 800;
            _maxThrottleMs = 8000;
            _retryAttempts = 5;
            _checkpointBatchSize = 100;
            _importTimeout = TimeSpan.FromHours(6);
            return this;
        }

        /// <summary>
        /// Configures settings for very large imports (50,000+ orders) with conservative API usage.
        /// </summary>
        public EbayImportServiceBuilder AsUltraLargeImport()
        {
            _pageSize = 200;
            _descBatchSize = 5;
            _minThrottleMs = 1500;
            _maxThrottleMs = 10000;
            _retryAttempts = 5;
            _checkpointBatchSize = 25;
            _importTimeout = TimeSpan.FromHours(12);
            return this;
        }

        /// <summary>
        /// Sets the pagination size for API requests.
        /// </summary>
        public EbayImportServiceBuilder WithPageSize(int size)
        {
            // Values outside 1 to 200 are rejected; every preset uses the upper limit of 200.
            if (size < 1 || size > 200)
                throw new ArgumentException("Page size must be between 1 and 200", nameof(size));
            _pageSize = size;
            return this;
        }

        /// <summary>
        /// Sets how many OrderIds to group per description request.
        /// </summary>
        public EbayImportServiceBuilder WithDescriptionBatchSize(int size)
        {
            if (size < 1)
                throw new ArgumentException("Batch size must be at least 1", nameof(size));
            _descBatchSize = size;
            return this;
        }

        /// <summary>
        /// Sets minimum throttle delay between requests (milliseconds).
        /// </summary>
        public EbayImportServiceBuilder WithMinThrottle(int milliseconds)
        {
            if (milliseconds < 100)
                throw new ArgumentException("Minimum throttle must be at least 100ms", nameof(milliseconds));
            _minThrottleMs = milliseconds;
            return this;
        }

        /// <summary>
        /// Sets maximum throttle delay between requests (milliseconds).
        /// </summary>
        public EbayImportServiceBuilder WithMaxThrottle(int milliseconds)
        {
            // Checked against the minimum at call time only; raising the minimum later can leave
            // max below min, and Validate does not check it.
            if (milliseconds < _minThrottleMs)
                throw new ArgumentException("Maximum throttle must be >= minimum throttle", nameof(milliseconds));
            _maxThrottleMs = milliseconds;
            return this;
        }

        /// <summary>
        /// Sets maximum retry attempts for failed requests.
        /// </summary>
        public EbayImportServiceBuilder WithMaxRetries(int attempts)
        {
            if (attempts < 1)
                throw new ArgumentException("Retry attempts must be at least 1", nameof(attempts));
            _retryAttempts = attempts;
            return this;
        }

        /// <summary>
        /// Sets how frequently to save checkpoint progress (in order count).
        /// </summary>
        public EbayImportServiceBuilder WithCheckpointBatchSize(int size)
        {
            if (size < 1)
                throw new ArgumentException("Checkpoint batch size must be at least 1", nameof(size));
            _checkpointBatchSize = size;
            return this;
        }

        /// <summary>
        /// Sets a timeout for the entire import operation (useful for background jobs).
        /// </summary>
        public EbayImportServiceBuilder WithTimeout(TimeSpan timeout)
        {
            // Not checked, so zero or negative timespans are accepted.
            _importTimeout = timeout;
            return this;
        }

        /// <summary>
        /// Subscribes to progress updates during import.
        /// </summary>
        public EbayImportServiceBuilder OnProgress(Action<int, int, string> handler)
        {
            _onProgress = handler;
            return this;
        }

        /// <summary>
        /// Subscribes to error events.
        /// </summary>
        public EbayImportServiceBuilder OnError(Action<string> handler)
        {
            _onError = handler;
            return this;
        }

        /// <summary>
        /// Subscribes to status update events.
        /// </summary>
        public EbayImportServiceBuilder OnStatusUpdate(Action<string> handler)
        {
            _onStatusUpdate = handler;
            return this;
        }

        /// <summary>
        /// Subscribes to API quota update events.
        /// </summary>
        public EbayImportServiceBuilder OnApiQuotaUpdate(Action<string> handler)
        {
            _onApiQuotaUpdate = handler;
            return this;
        }

        /// <summary>
        /// Builds and returns the configured import service.
        /// </summary>
        public EbayBulkImportService Build()
        {
            // Throws InvalidOperationException when the connection string or account is missing,
            // before any service exists.
            Validate();

            var service = new EbayBulkImportService(_connectionString, _accountContext)
            {
                PageSize = _pageSize,
                DescBatchSize = _descBatchSize,
                MinThrottleMs = _minThrottleMs,
                RetryAttempts = _retryAttempts,
                CheckpointBatchSize = _checkpointBatchSize,
                ImportTimeout = _importTimeout
            };

            // Handlers are added with +=, so building twice from one builder puts them on two
            // separate services.
            if (_onProgress != null) service.OnProgress += _onProgress;
            if (_onError != null) service.OnError += _onError;
            if (_onStatusUpdate != null) service.OnStatusUpdate += _onStatusUpdate;
            if (_onApiQuotaUpdate != null) service.OnApiQuotaUpdate += _onApiQuotaUpdate;

            // The service has no upper throttle bound, so _maxThrottleMs is not passed on.

            return service;
        }

        private void Validate()
        {
            if (string.IsNullOrEmpty(_connectionString))
                throw new InvalidOperationException("Connection string not configured");
            if (_accountContext == null)
                throw new InvalidOperationException("Account context not configured");
        }
    }
}
