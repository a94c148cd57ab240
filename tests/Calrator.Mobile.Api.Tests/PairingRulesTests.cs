/*
 * Checks PairingSessionService's token rules directly, building the service from in-memory
 * configuration whose state file sits in a per-test temp directory. MoveWindowIntoThePast rewrites
 * that file so that first use was 25 hours ago and expiry an hour ago. The tests can then check
 * expiry without waiting.
 */
using System.Text.Json;
using Calrator.Mobile.Api.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Calrator.Mobile.Api.Tests;

public sealed class PairingRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calrator-pairing-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string StateFile => Path.Combine(_dir, "pairing-state.json");

    private PairingSessionService Pairing(string token)
        => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Calrator:PairingToken"] = token,
            ["Calrator:PairingStateFile"] = StateFile
        }).Build());

    private void MoveWindowIntoThePast(PairingSessionService pairing)
    {
        var state = pairing.GetState();
        state.FirstUsedUtc = DateTime.UtcNow.AddHours(-25);
        state.ExpiresUtc = DateTime.UtcNow.AddHours(-1);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
    }

    [Fact]
    public void The_window_lasts_24_hours_from_first_use()
    {
        var pairing = Pairing("abc");
        Assert.Null(pairing.GetState().FirstUsedUtc);

        // The first correct token starts the window; a near miss such as abd is refused while the
        // window is open.
        Assert.True(pairing.Authorize("abc"));
        Assert.False(pairing.Authorize("abd"));
        var state = pairing.GetState();
        Assert.Equal(state.FirstUsedUtc!.Value.AddHours(24), state.ExpiresUtc);

        MoveWindowIntoThePast(pairing);
        Assert.False(pairing.Authorize("abc"));
        Assert.True(pairing.IsExpired());
    }

    [Fact]
    public void A_changed_token_starts_a_new_window()
    {
        var old = Pairing("old");
        old.Authorize("old");
        MoveWindowIntoThePast(old);

        // A second service with a different token reads the same expired state file, yet must
        // report not expired and open a fresh window of about 24 hours.
        var renewed = Pairing("new");
        Assert.False(renewed.IsExpired());
        Assert.True(renewed.Authorize("new"));
        Assert.Equal("new", renewed.GetState().Token);
        Assert.True(renewed.GetState().ExpiresUtc > DateTime.UtcNow.AddHours(23));
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public void An_empty_configured_token_refuses_everyone(string configured)
    {
        // A blank or whitespace-only configured token must refuse null, empty and any other
        // supplied token.
        var pairing = Pairing(configured);

        Assert.False(pairing.Authorize(null));
        Assert.False(pairing.Authorize(""));
        Assert.False(pairing.Authorize("anything"));
    }
}
