/*
 * Checks RSA-signed product keys that are bound to this PC, stores the accepted key with the
 * latest verified UTC time, and grants access by expiry and tier. The constructor loads the stored
 * state and re-checks its key through ReadKey. CheckAccess and Activate both call ReadClock, which
 * stops time from moving backward by combining the wall clock, a session stopwatch and the stored
 * high-water mark. Save then records that progress. The fields state, grant, latest and
 * storageError carry results between calls.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// A product key is the Base64 signed payload, a period, and the detached Base64 SHA-256/RSA signature.
internal sealed class OutNetLicense
{
    /// <summary>
    /// ReadKey rejects longer input before it strips whitespace, so the limit counts the raw text.
    /// </summary>
    internal const int MaxKeyLength = 4096;
    private const string StorageKey = "outnet-license";
    /// <summary>
    /// Slack allowed for a wall clock that runs behind the floor, and for keys whose issue time is
    /// slightly in the future.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    private readonly LocalAccounts store;
    private readonly string publicKey;
    private readonly string onlinePublicKey;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly DateTimeOffset sessionStart;
    /// <summary>
    /// state holds the stored key and last verified ticks, grant is that key parsed, and latest is
    /// the highest time accepted so far.
    /// </summary>
    private OutNetLicenseState state;
    private LicenseGrant grant;
    private DateTimeOffset latest;
    /// <summary>
    /// Set when the stored state cannot be read or is inconsistent; only a successful Save clears
    /// it.
    /// </summary>
    private bool storageError;
    /// <summary>
    /// Null when the registry read failed; CheckAccess and ReadKey then refuse every key.
    /// </summary>
    internal string DeviceCode { get; private set; }

    internal OutNetLicense(string directory) : this(directory, ReadDeviceCode(), ProductInfo.ReadNotice("OutNet.LicensePublicKey"), () => DateTimeOffset.UtcNow, ProductInfo.ReadNotice("OutNet.OnlinePublicKey"))
    {
    }

    /// <summary>
    /// Leaves the second verification key null, so only publicKey can validate signatures.
    /// </summary>
    internal OutNetLicense(string directory, string deviceCode, string publicKey, Func<DateTimeOffset> utcNow) : this(directory, deviceCode, publicKey, utcNow, null)
    {
    }
    internal OutNetLicense(string directory, string deviceCode, string publicKey, Func<DateTimeOffset> utcNow, string onlinePublicKey)
    {
        store = new LocalAccounts(directory);
        DeviceCode = deviceCode;
        this.publicKey = publicKey;
        this.onlinePublicKey = onlinePublicKey;
        this.utcNow = utcNow;
        // Captured once as the base of the stopwatch clock used by ReadClock.
        sessionStart = utcNow();
        latest = sessionStart;
        // Storage failures set storageError instead of throwing; any other exception propagates.
        try { state = store.Read<OutNetLicenseState>(StorageKey); }
        catch (Exception error) { if (!IsStorageError(error)) throw; storageError = true; }
        if (state != null)
        {
            string ignored;
            grant = ReadKey(state.ProductKey, out ignored);
            // The stored verification time must fall inside the key's issued-to-expires window;
            // otherwise the state is treated as a storage failure and the user must apply the key
            // again.
            if (grant == null || state.VerifiedUtcTicks < grant.Issued.UtcTicks || state.VerifiedUtcTicks > grant.Expires.UtcTicks) { storageError = true; grant = null; return; }
            // Raises the floor so the clock can never be accepted below the last persisted time.
            if (state.VerifiedUtcTicks > latest.UtcTicks) latest = new DateTimeOffset(state.VerifiedUtcTicks, TimeSpan.Zero);
        }
    }

    internal bool CheckAccess(out string message)
    {
        if (DeviceCode == null) { message = "OutNet could not read this PC’s device code. Contact support for help."; return false; }
        if (storageError || grant == null) { message = storageError ? "OutNet could not read or save its activation. Apply your product key again." : "Activate a license or request a free 7-day trial."; return false; }
        DateTimeOffset now;
        if (!ReadClock(out now, out message)) return false;
        bool expired = now >= grant.Expires;
        // Once expired, the stored time is capped at Expires, which keeps it inside the window the
        // constructor checks.
        long persisted = expired ? grant.Expires.UtcTicks : now.UtcTicks;
        // Writes only when time advanced by at least a minute, or on expiry. For example, verified
        // 10:00:00 and now 10:00:40 skips the write, while 10:01:00 saves.
        if (persisted > state.VerifiedUtcTicks && (expired || persisted - state.VerifiedUtcTicks >= TimeSpan.TicksPerMinute) && !Save(state.ProductKey, persisted, out message)) return false;
        if (expired) { message = grant.Trial ? "Your 7-day trial has ended. Apply a paid license to resume Outreach." : "Your OutNet license has expired. Apply a renewal key to resume Outreach."; return false; }
        message = (grant.Trial ? "Pro trial active until " : grant.Pro ? "Pro licensed until " : "Standard licensed until ") + grant.Expires.ToLocalTime().ToString("f", CultureInfo.CurrentCulture) + " (local time).";
        return true;
    }

    /// <summary>
    /// Trial grants count as Pro because Pro is false only for standard keys.
    /// </summary>
    internal bool CheckProAccess()
    {
        string ignored;
        return grant != null && grant.Pro && CheckAccess(out ignored);
    }

    internal bool CheckUpdateAccess(bool features)
    {
        // Feature updates need a paid Pro key; other updates need any active grant.
        if (grant == null || (features && (!grant.Pro || grant.Trial))) return false;
        string ignored;
        return CheckAccess(out ignored);
    }

    internal bool Activate(string key, out string message)
    {
        LicenseGrant candidate = ReadKey(key, out message);
        if (candidate == null) return false;
        DateTimeOffset now;
        if (!ReadClock(out now, out message)) return false;
        if (candidate.Issued > now + ClockTolerance) { message = "This key was issued in the future. Check the Windows date and time."; return false; }
        if (candidate.Expires <= now) { message = "This product key has expired. Request a current license."; return false; }
        // While the current grant is active, rejects a key that expires earlier, a trial replacing
        // a paid key, or a non-Pro key replacing paid Pro. For example, paid Pro until June blocks
        // standard until December.
        if (grant != null && grant.Expires > now && (candidate.Expires < grant.Expires || (candidate.Trial && !grant.Trial) || (grant.Pro && !grant.Trial && !candidate.Pro))) { message = "Your current license provides more access. It is still active."; return false; }
        // Taking the later of now and Issued keeps a key issued within the tolerance in the future
        // valid on the next load, since the constructor requires VerifiedUtcTicks >= Issued.
        if (!Save(candidate.ProductKey, Math.Max(now.UtcTicks, candidate.Issued.UtcTicks), out message)) return false;
        grant = candidate;
        // grant is replaced first so the returned message describes the new key.
        return CheckAccess(out message);
    }

    private bool ReadClock(out DateTimeOffset now, out string message)
    {
        DateTimeOffset wall = utcNow();
        DateTimeOffset monotonic = sessionStart + elapsed.Elapsed;
        // floor is the larger of the last accepted time and sessionStart plus stopwatch time. If
        // wall is 10 minutes behind floor, access fails; if it is 3 minutes behind, now becomes
        // floor.
        DateTimeOffset floor = latest > monotonic ? latest : monotonic;
        if (wall < floor - ClockTolerance) { now = floor; message = "Windows time moved backward. Correct the date and time to restore access."; return false; }
        now = wall > floor ? wall : floor;
        latest = now;
        message = null;
        return true;
    }

    private bool Save(string key, long verifiedTicks, out string message)
    {
        OutNetLicenseState next = new OutNetLicenseState { ProductKey = key, VerifiedUtcTicks = verifiedTicks };
        try { store.Save(StorageKey, next); }
        catch (Exception error)
        {
            if (!IsStorageError(error)) throw;
            message = "Windows could not save the activation. Check access to your local OutNet folder and try again.";
            return false;
        }
        // In-memory state changes only after the write succeeded, so a failed save leaves the
        // previous state intact.
        state = next;
        storageError = false;
        message = null;
        return true;
    }

    private LicenseGrant ReadKey(string key, out string message)
    {
        message = "This is not a valid OutNet product key.";
        if (string.IsNullOrWhiteSpace(key) || key.Length > MaxKeyLength) return null;
        key = Regex.Replace(key, @"\s+", "");
        string[] sections = key.Split('.');
        if (sections.Length != 2) return null;
        try
        {
            byte[] payload = Convert.FromBase64String(sections[0]);
            byte[] signature = Convert.FromBase64String(sections[1]);
            // Either key may verify the signature; a blank key simply fails its check.
            if (!VerifySignature(publicKey, payload, signature) && !VerifySignature(onlinePublicKey, payload, signature)) return null;
            string[] fields = Encoding.ASCII.GetString(payload).Split('|');
            // The payload must be six pipe-separated ASCII fields: format tag, tier, device code,
            // issued seconds, expiry seconds and a 32-hex-digit GUID.
            if (fields.Length != 6 || fields[0] != "OutNet-L1" || (fields[1] != "trial" && fields[1] != "paid" && fields[1] != "standard")) return null;
            long issuedSeconds;
            long expirySeconds;
            Guid ignoredIdentifier;
            // NumberStyles.None rejects signs and whitespace, so negative times never parse.
            if (!long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out issuedSeconds) || !long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out expirySeconds) || !Guid.TryParseExact(fields[5], "N", out ignoredIdentifier)) return null;
            DateTimeOffset issued = DateTimeOffset.FromUnixTimeSeconds(issuedSeconds);
            // Values outside the supported range throw ArgumentOutOfRangeException, which the
            // catch below turns into null.
            DateTimeOffset expires = DateTimeOffset.FromUnixTimeSeconds(expirySeconds);
            bool isTrial = fields[1] == "trial";
            // A trial must span exactly seven days.
            if (expires <= issued || (isTrial && expires - issued != TimeSpan.FromDays(7))) return null;
            // The key stores the device code without hyphens.
            if (DeviceCode == null || fields[2] != DeviceCode.Replace("-", "")) { message = "This product key belongs to another PC. Send this PC’s device code to support."; return null; }
            message = null;
            // ProductKey keeps the whitespace-stripped form, which is what Save persists.
            return new LicenseGrant { ProductKey = key, Trial = isTrial, Pro = fields[1] != "standard", Issued = issued, Expires = expires };
        }
        catch (FormatException) { return null; }
        catch (CryptographicException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static bool VerifySignature(string verificationKey, byte[] payload, byte[] signature)
    {
        if (string.IsNullOrWhiteSpace(verificationKey)) return false;
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                // Prevents the imported public key from being saved in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(verificationKey);
                // The signature length must equal the modulus size in bytes, for example 256 for a
                // 2048-bit key.
                return signature.Length == rsa.KeySize / 8 && rsa.VerifyData(payload, "SHA256", signature);
            }
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Parsed result of a verified key.
    /// </summary>
    private sealed class LicenseGrant
    {
        internal bool Pro;
        internal string ProductKey;
        internal bool Trial;
        internal DateTimeOffset Issued;
        internal DateTimeOffset Expires;
    }

    private static string ReadDeviceCode()
    {
        try
        {
            // The 64-bit registry view reads the same MachineGuid whatever the process bitness.
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            using (SHA256 sha = SHA256.Create())
            {
                Guid machine;
                if (key == null || !Guid.TryParse(key.GetValue("MachineGuid") as string, out machine)) return null;
                // Hashes the prefixed MachineGuid in N format so the raw GUID is not exposed.
                byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes("Jalnorix.OutNet/" + machine.ToString("N")));
                // The first 16 hash bytes give 32 hex characters, which are split into four
                // hyphen-joined groups of eight.
                string hex = BitConverter.ToString(hash, 0, 16).Replace("-", "");
                return hex.Substring(0, 8) + "-" + hex.Substring(8, 8) + "-" + hex.Substring(16, 8) + "-" + hex.Substring(24, 8);
            }
        }
        catch (Exception error) { if (!IsStorageError(error)) throw; return null; }
    }

    /// <summary>
    /// Exceptions listed here are handled as storage or read failures; callers rethrow any other
    /// type.
    /// </summary>
    private static bool IsStorageError(Exception error)
    {
        return error is IOException || error is UnauthorizedAccessException || error is SecurityException
            || error is CryptographicException || error is ArgumentException || error is InvalidOperationException || error is FormatException;
    }
}
