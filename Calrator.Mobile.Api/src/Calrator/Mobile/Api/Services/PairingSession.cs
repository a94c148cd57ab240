/*
 * Grants access to callers presenting the configured pairing token for 24 hours, counted from the
 * first successful use. Session state is kept as indented JSON in a file, so the window survives
 * restarts. Authorize and GetState read that file under one lock, and only Authorize writes it. If
 * the stored token differs from the configured one, the stored state is discarded, which restarts
 * the window.
 */
using System.Text.Json;

namespace Calrator.Mobile.Api.Services;

public sealed class PairingSessionState
{
    public string Token { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? FirstUsedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? LastRequestUtc { get; set; }
}

public sealed class PairingSessionService
{
    /// <summary>
    /// Example: a first use at 10:00 UTC sets ExpiresUtc to 10:00 the next day, and a request at
    /// exactly that time is refused because the check uses &lt;=.
    /// </summary>
    private static readonly TimeSpan LifetimeAfterFirstUse = TimeSpan.FromHours(24);

    private readonly string _configuredToken;
    private readonly string _stateFile;
    private readonly object _gate = new();

    public PairingSessionService(IConfiguration config)
    {
        _configuredToken = (config["Calrator:PairingToken"] ?? "").Trim();
        _stateFile = (config["Calrator:PairingStateFile"] ?? "").Trim();

        // With no configured path, the file goes in the local application data folder, and that
        // directory is created here.
        if (string.IsNullOrWhiteSpace(_stateFile))
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dataDir = Path.Combine(localAppData, "Calrator", "Mobile");
            Directory.CreateDirectory(dataDir);
            _stateFile = Path.Combine(dataDir, "pairing-state.json");
        }
    }

    public bool Authorize(string? suppliedToken)
    {
        var candidate = (suppliedToken ?? "").Trim();
        // An empty configured token disables pairing, so even an empty supplied token cannot match
        // it.
        if (string.IsNullOrWhiteSpace(_configuredToken)) return false;
        if (!string.Equals(candidate, _configuredToken, StringComparison.Ordinal)) return false;

        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var state = ReadStateUnsafe() ?? new PairingSessionState
            {
                Token = _configuredToken,
                CreatedUtc = now
            };

            if (!string.Equals(state.Token, _configuredToken, StringComparison.Ordinal))
                state = new PairingSessionState { Token = _configuredToken, CreatedUtc = now };

            if (state.ExpiresUtc.HasValue && state.ExpiresUtc.Value <= now)
                return false;

            // Only the first successful call sets the expiry; later calls only update
            // LastRequestUtc.
            if (!state.FirstUsedUtc.HasValue)
            {
                state.FirstUsedUtc = now;
                state.ExpiresUtc = now.Add(LifetimeAfterFirstUse);
            }

            state.LastRequestUtc = now;
            WriteStateUnsafe(state);
            return true;
        }
    }

    public PairingSessionState GetState()
    {
        lock (_gate)
        {
            // The default state is returned without being saved, so reading never creates the
            // file.
            var state = ReadStateUnsafe() ?? new PairingSessionState
            {
                Token = _configuredToken,
                CreatedUtc = DateTime.UtcNow
            };

            return state;
        }
    }

    public bool IsExpired()
    {
        // Returns false when no expiry has been set yet or when the stored token differs from the
        // configured one.
        var state = GetState();
        return string.Equals(state.Token, _configuredToken, StringComparison.Ordinal)
            && state.ExpiresUtc.HasValue && state.ExpiresUtc.Value <= DateTime.UtcNow;
    }

    /// <summary>
    /// A missing or malformed file yields null, which callers treat as a fresh session.
    /// </summary>
    private PairingSessionState? ReadStateUnsafe()
    {
        try
        {
            if (!File.Exists(_stateFile)) return null;
            var raw = File.ReadAllText(_stateFile);
            return JsonSerializer.Deserialize<PairingSessionState>(raw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Write errors are ignored, so Authorize still returns true even when the state is not saved.
    /// </summary>
    private void WriteStateUnsafe(PairingSessionState state)
    {
        try
        {
            var dir = Path.GetDirectoryName(_stateFile);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(_stateFile, json);
        }
        catch
        {
            // non-blocking
        }
    }
}
