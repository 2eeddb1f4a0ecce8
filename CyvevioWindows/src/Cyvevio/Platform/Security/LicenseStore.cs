/*
 * Holds the license fields (token, order code, key-mismatch flag, pending checkout and last ping)
 * as one JSON object in license.bin, encrypted with DPAPI for the current user. The state is
 * loaded lazily on first access and cached. Every setter takes the lock, changes the cached object
 * and rewrites the whole file. A missing or unreadable file gives an empty state instead of an
 * error.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvevio.Core.Licensing;

namespace Cyvevio.Platform.Security;

// The persisted client-side license state, DPAPI-sealed in its own file under the data folder.
public sealed class LicenseStore : ILicenseStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; with a different value the existing file
    /// fails to decrypt and Current starts empty.
    /// </summary>
    private static readonly byte[] Entropy = "cyvevio.license.v1"u8.ToArray();
    private readonly string _dataFolder;
    private readonly Action<string> _log;
    private State? _state;

    private sealed class State
    {
        public string? Token { get; set; }
        public string? OrderCode { get; set; }
        // The key-mismatch record, persisted so a relaunch needs no rediscovery.
        public bool KeyMismatch { get; set; }
        public Checkout? PendingCheckout { get; set; }
        public DateTimeOffset? LastPing { get; set; }
    }

    public LicenseStore(string dataFolder, Action<string> log) => (_dataFolder, _log) = (dataFolder, log);
    private string FilePath => Path.Combine(_dataFolder, "license.bin");

    private State Current
    {
        get
        {
            // Once _state is set, the file is not read again by this instance, so changes written
            // by another process are not picked up.
            if (_state != null) return _state;
            try
            {
                // With no file, _state stays null. Deserializing the JSON literal null also gives
                // null; either way the line below supplies a fresh State.
                if (File.Exists(FilePath))
                    _state = JsonSerializer.Deserialize<State>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath),
                        Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is CryptographicException or JsonException or IOException)
            { _log($"license store: unreadable ({e.Message}); starting empty"); }
            return _state ??= new State();
        }
    }
    /// <summary>
    /// Current is not locked itself, so every property reads and writes it through this lock.
    /// </summary>
    private readonly Lock _lock = new();

    private void Save()
    {
        // If saving fails, the cached state keeps the new value but the file does not, so the
        // change lasts only until the process exits.
        try
        {
            Directory.CreateDirectory(_dataFolder);
            var tmp = FilePath + ".tmp";
            // The whole cached State is written each time, not just the changed field.
            File.WriteAllBytes(tmp, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(Current),
                Entropy, DataProtectionScope.CurrentUser));
            // The move replaces license.bin only after the encrypted payload has been fully
            // written to the temp file.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        { _log($"license store: save failed: {e.Message}"); }
    }

    public string? Token
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Current.Token;
        }
        set
        {
            using (_lock.EnterScope())
            {
                Current.Token = value;
                Save();
            }
        }
    }

    public string? OrderCode
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Current.OrderCode;
        }
        set
        {
            using (_lock.EnterScope())
            {
                Current.OrderCode = value;
                Save();
            }
        }
    }

    // Idempotent on the way in: markers come from verdicts and keep coming, and a write per verdict
    // would per-tick the state file for nothing.
    public bool KeyMismatch
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Current.KeyMismatch;
        }
        set
        {
            using (_lock.EnterScope())
            {
                // Returning before Save skips the file write when the value is unchanged.
                if (Current.KeyMismatch == value) return;
                Current.KeyMismatch = value;
                Save();
            }
        }
    }

    public Checkout? PendingCheckout
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Current.PendingCheckout;
        }
        set
        {
            using (_lock.EnterScope())
            {
                Current.PendingCheckout = value;
                Save();
            }
        }
    }

    public DateTimeOffset? LastPing
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Current.LastPing;
        }
        set
        {
            using (_lock.EnterScope())
            {
                Current.LastPing = value;
                Save();
            }
        }
    }
}
