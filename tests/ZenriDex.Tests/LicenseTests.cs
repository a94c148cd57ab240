using System;
using System.Net.Http;
using System.Threading.Tasks;
using Calrator.Licensing;
using Xunit;

namespace ZenriDex.Tests
{
    /// <summary>
    /// Job: the licence check (LicenseActivationWindow, LicenseGate, ListingSubmitService →
    /// LicenseClient). Only refusals run here: no key or signature is made, and the licensing
    /// server is a closed port on 127.0.0.1 (App.config). The licence cache is DPAPI-protected,
    /// which exists only on Windows; elsewhere it always reads as "not activated".
    /// </summary>
    public class LicenseTests
    {
        private static readonly string UnverifiableSignature = Convert.ToBase64String(new byte[256]);

        [Theory]
        [InlineData("{\"payload\":{\"ok\":true,\"license\":{\"key\":\"K-1\",\"status\":\"active\",\"plan\":\"Pro\"},\"entitlements\":{\"quick_list\":true}},\"signature\":\"SIG\"}",
            "The licensing response could not be verified. Contact Calrator support.")]
        [InlineData("{\"payload\":{\"ok\":true,\"license\":{\"key\":\"K-1\",\"status\":\"active\",\"plan\":\"Pro\"},\"entitlements\":{}}}",
            "The licensing server returned an invalid response.")]
        [InlineData("<html>Bad gateway</html>",
            "The licensing response could not be verified. Contact Calrator support.")]
        public void Reply_that_is_unsigned_badly_signed_or_not_json_is_refused(string body, string message)
        {
            var result = LicenseClient.ParseResponse(body.Replace("SIG", UnverifiableSignature), "k-1");

            Assert.False(result.Allowed);
            Assert.Null(result.Entitlements);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public async Task Activation_refuses_a_blank_key_and_stores_nothing_when_the_server_cannot_be_reached()
        {
            Assert.Equal(TestEnvironment.LicensingServer, LicensingSettings.ApiBaseUrl);
            var client = new LicenseClient();

            var blank = await client.ActivateAsync("   ");
            Assert.False(blank.Allowed);
            Assert.Equal("Enter your Calrator license key.", blank.Message);

            // LicenseActivationWindow shows this error as "Could not reach the Calrator licensing server".
            await Assert.ThrowsAsync<HttpRequestException>(() => client.ActivateAsync("TEST-0000"));
            Assert.True(string.IsNullOrEmpty(LicenseStorage.Load().LicenseKey));
        }

        [Fact]
        public async Task Without_an_earlier_success_an_unreachable_server_gives_no_grace_and_no_listing_slot()
        {
            Assert.Equal(TestEnvironment.LicensingServer, LicensingSettings.ApiBaseUrl);
            var client = new LicenseClient();

            var validation = await client.ValidateAsync();
            Assert.False(validation.Allowed);
            Assert.False(validation.OfflineGrace);

            var reservation = await client.ReserveNewListingAsync();
            Assert.False(reservation.Allowed);
            Assert.Null(reservation.UsageReservationToken);

            var commit = await client.CommitListingReservationAsync(null);
            Assert.False(commit.Allowed);
        }
    }
}
