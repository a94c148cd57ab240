/*
 * Checks that values from the large-import preset and a retry setter called after it both reach
 * the built service, and that the validator's connection probe fails against an address where
 * nothing listens.
 */
using System;
using Calrator.Services;
using Xunit;

namespace ZenriDex.Tests
{
    /// <summary>
    /// The bulk import's configuration: the builder's presets and setters, and the validator's
    /// database probe.
    /// </summary>
    public class BulkImportTests
    {
        // Nothing listens on port 1 of this machine.
        private static EbayImportServiceBuilder UnreachableDatabase() =>
            EbayImportServiceBuilder.Create().WithConnectionString("127.0.0.1,1", "Calrator", "calrator", "secret").ForAccount(1, 1);

        [Fact]
        public void Preset_and_later_setters_reach_the_built_service()
        {
            // The retry setter comes after the preset, so seven retries must win while the
            // preset's other values stay.
            var service = UnreachableDatabase().AsLargeImport().WithMaxRetries(7).Build();

            Assert.Equal(10, service.DescBatchSize);
            Assert.Equal(800, service.MinThrottleMs);
            Assert.Equal(7, service.RetryAttempts);
            Assert.Equal(100, service.CheckpointBatchSize);
            Assert.Equal(TimeSpan.FromHours(6), service.ImportTimeout);
        }

        [Fact]
        public void Validator_probes_the_configured_database()
        {
            // The validator receives the builder rather than a built service.
            var result = ImportConfigValidator.Validate(UnreachableDatabase());

            Assert.False(result.IsConnectionValid);
            // Assert.Single fails unless the unreachable database yields exactly one warning.
            var warning = Assert.Single(result.Warnings);
            Assert.Contains("SQL Server", warning);
        }
    }
}
