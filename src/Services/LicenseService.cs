using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WindowsNotificationFixer.Services;

/// <summary>
/// Determines whether this copy of WNF is allowed to run. Outcomes:
/// <para>
/// <b>Licensed</b> — a valid RSA-signed license bound to this PC, or a giveaway period
/// that has not yet ended. Run unrestricted.
/// </para>
/// <para>
/// <b>Trial</b> — 10 days from the first run on this PC. We persist {FirstRun, LastSeen}
/// to two locations (%LocalAppData%\WindowsNotificationFixer\trial.dat and
/// HKCU\Software\Classes\CLSID\…\Settings) and HMAC-sign the payload so that tampering
/// is detectable. On each read we take the earliest FirstRun and the latest LastSeen
/// across the surviving copies, and reject if the system clock has rolled backwards
/// past the slack.
/// </para>
/// <para>
/// <b>TrialExpired</b> — the trial days are used up or the clock was rolled back past
/// the slack. The only way out is a valid license.
/// </para>
/// <para>
/// <b>MachineUnverifiable</b> — the machine hash could not be determined.
/// </para>
/// <para>
/// A tampered / forged license file simply fails signature verification and falls
/// through to the giveaway / trial path — never raw Licensed.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LicenseService
{
    /// <summary>
    /// Tolerance for the system clock being behind the stored LastSeen (timezone changes,
    /// small NTP jitter, DST boundaries, etc.). A clock further back than this is treated
    /// as rolled back and the trial is invalidated — see EvaluateTrial() / EvaluateGiveaway().
    /// </summary>
    private static readonly TimeSpan ClockRollbackSlack = TimeSpan.FromHours(1);

    public enum Status
    {
        Licensed,
        Trial,
        TrialExpired,
        /// <summary>
        /// The machine hash could not be determined — abort startup so the app
        /// doesn't try to activate with a null hash.
        /// </summary>
        MachineUnverifiable,
    }

    public readonly record struct Result(
        Status Status,
        int DaysLeft,
        string? Email,
        string? MachineHash);

    /// <summary>The hash of this PC — handy for the Help dialog when activation fails.</summary>
    public static string? CurrentMachineHash() => MachineIdService.GetMachineHash();

    /// <summary>
    /// Builds the purchase page URL (with app tag and machine hash) that the
    /// “Buy” / “Recover” buttons open.
    /// </summary>
    public static string GetBuyUrl(string machineHash)
        => $"https://shop.example/buy.html?app=WNF&id={Uri.EscapeDataString(machineHash)}";

    /// <summary>Single source of truth for current state. Call before showing UI.</summary>
    public static Result Evaluate()
    {
        var currentHash = MachineIdService.GetMachineHash();
        // Startup stops here, so later steps never work with a null hash.
        if (currentHash == null)
        {
            return new Result(Status.MachineUnverifiable, 0, null, null);
        }

        // A license bound to this PC takes priority over both the giveaway and the trial. A forged
        // or foreign license returns null here and falls through.
        if (TryReadLicense(currentHash) is { } licensed)
        {
            return licensed;
        }

        return EvaluateGiveaway(currentHash);
    }

    /// <summary>
    /// While <see cref="LicensingConstants.GiveawayExpiryUtc"/> hasn't elapsed, every launch
    /// returns <see cref="Status.Licensed"/> unless the clock was rolled back behind a stored
    /// LastSeen. Once the giveaway ends, falls through to the normal trial path.
    /// </summary>
    private static Result EvaluateGiveaway(string currentHash)
    {
        var now = DateTime.UtcNow;

        // Giveaway window already closed → fall through to trial path.
        if (now >= LicensingConstants.GiveawayExpiryUtc)
        {
            // From this point the trial is counted from whatever FirstRun was stored earlier,
            // including one stashed during the giveaway.
            return EvaluateTrial(currentHash);
        }

        // Giveaway is active. A clock rolled back behind the latest stored LastSeen
        // still counts as an expired trial.
        var surviving = ReadSurvivingTrialBlobs(currentHash);
        if (surviving.Count > 0)
        {
            // Only LastSeen matters here. FirstRun is left for EvaluateTrial to reconcile.
            var fr = surviving[0].LastSeen;
            for (var k = 1; k < surviving.Count; k++)
            {
                if (surviving[k].LastSeen > fr) fr = surviving[k].LastSeen;
            }
            // This is the same rollback rule as EvaluateTrial. It applies during the giveaway so a
            // rolled-back clock is caught before the trial path is reached.
            if (now < fr - ClockRollbackSlack)
            {
                return new Result(Status.TrialExpired, 0, null, currentHash);
            }
        }

        // Stash a trial blob so there's already a FirstRun to fall back to
        // once the giveaway ends.
        EvaluateTrial(currentHash);

        // DaysLeft is 0 for Licensed results, and no email is available because no license file
        // was used.
        return new Result(Status.Licensed, 0, null, currentHash);
    }

    /// <summary>
    /// Activates with a pasted code. Returns (true, email) on success — the email lets the UI
    /// echo a friendly “Activated — thanks!” without a second round trip. Returns
    /// (false, &lt;reason&gt;) otherwise.
    /// </summary>
    public static (bool ok, string messageOrEmail) TryActivate(string? pastedCode)
    {
        // Whitespace-only input is rejected before the machine hash is even looked up.
        if (string.IsNullOrWhiteSpace(pastedCode))
        {
            return (false, "Please paste your activation code.");
        }

        var currentHash = MachineIdService.GetMachineHash();
        if (currentHash == null)
        {
            return (false, "Could not identify this machine. Please contact support.");
        }

        // The code is verified before anything is written. A bad code leaves the existing license
        // and trial state untouched.
        var (ok, payload, error) = VerifyAndParse(pastedCode, currentHash);
        if (!ok || payload == null)
        {
            return (false, error ?? "Activation code is invalid.");
        }

        // The license file save is what matters; failing it fails activation.
        try
        {
            var path = GetLicenseFilePath();
            EnsureFolder(path);
            // The code is stored trimmed, which is the same form TryReadLicense re-verifies on
            // each launch.
            File.WriteAllText(path, pastedCode.Trim());
        }
        catch (Exception ex)
        {
            return (false, $"Could not write license file: {ex.Message}");
        }

        // Clean up any lingering trial state. Not strictly needed (we check the license first).
        try
        {
            var trialPath = GetTrialFilePath();
            // Removing the trial copies means that if the license is later lost, the next run
            // starts a fresh trial.
            if (File.Exists(trialPath)) File.Delete(trialPath);
        }
        catch { /* non-fatal */ }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Classes\\CLSID\\{8C3F1D72-5A4E-4F1B-A2C8-6E9D3B7F1A4C}", writable: true);
            // The missing-value flag is set to false, so this does nothing when no trial value
            // exists.
            key?.DeleteValue("Settings", throwOnMissingValue: false);
        }
        catch { /* non-fatal */ }

        return (true, payload.Email);
    }

    // ---- License reading / verification ----

    private static Result? TryReadLicense(string currentHash)
    {
        var path = GetLicenseFilePath();
        if (!File.Exists(path)) return null;

        string rawCode;
        // An unreadable or empty license file is treated the same as having no license.
        try { rawCode = File.ReadAllText(path).Trim(); } catch { return null; }
        if (string.IsNullOrWhiteSpace(rawCode)) return null;

        var (ok, payload, _) = VerifyAndParse(rawCode, currentHash);
        if (!ok || payload == null) return null;

        return new Result(Status.Licensed, 0, payload.Email, currentHash);
    }

    private static (bool ok, LicensePayload? payload, string? error) VerifyAndParse(string code, string currentHash)
    {
        // Shape: WNF.<payload-b64url>.<sig-b64url>
        var pieces = code.Trim().Split('.');
        // The code must have exactly three dot-separated parts. Base64url text never contains ".",
        // so a valid code always splits cleanly.
        if (pieces.Length != 3)
        {
            return (false, null, "Activation code is malformed.");
        }
        var payloadB64 = pieces[1];
        var sigB64 = pieces[2];
        if (!string.Equals(pieces[0], "WNF", StringComparison.Ordinal))
        {
            return (false, null, "This activation code is for a different product.");
        }

        byte[] payloadBytes, sigBytes;
        try
        {
            payloadBytes = Base64UrlDecode(payloadB64);
            sigBytes = Base64UrlDecode(sigB64);
        }
        catch
        {
            return (false, null, "Activation code is malformed (bad base64).");
        }

        // RSA-2048 PKCS#1 v1.5 / SHA-256 verification using our embedded public key.
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem("-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwB9Akf0e9OdwBV8Pdr4y\r\nJVdJZkh6noRgnTbC2XOK6QGL8sXA18E08Tw/Cpyh3nmWRZOKeQuMzkQOZMNMU6wr\r\neGz1R6ZG/Q69Ffr1CknU1WpOTMJsIOYJ2eumyi3c02Rf6+kVcKuvvOB35f63OG40\r\nreSmy6huMoew10Xq8KygxR3IV5icYFxcxHwBzBDta2kc5aHIRC78ahRswB6+mDUn\r\nRXptE98LoYLS5gueDxFXbMxud3Ia9DllRDmPZ6P8YrHXuWWCxOx7bT4XFuRXCG2p\r\na6P0QiWXIvCRbURIc62ahJp1POiIdeNcOxb6Y5SS+f40csXht1V+WaUR+ig4w5C8\r\nTQIDAQAB\r\n-----END PUBLIC KEY-----");
            // The signature covers the raw payload bytes. The JSON is parsed only after the
            // signature has verified.
            if (!rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return (false, null, "Activation code signature is invalid.");
            }
        }
        catch (Exception ex)
        {
            return (false, null, $"Activation code could not be verified: {ex.Message}");
        }

        // Parse the signed JSON payload.
        LicensePayload payload;
        try
        {
            using var doc = JsonDocument.Parse(payloadBytes);
            var root = doc.RootElement;
            // GetProperty throws if a field is absent, so a payload missing any of the five fields
            // is rejected as malformed.
            payload = new LicensePayload(
                Email: root.GetProperty("email").GetString() ?? "",
                MachineHash: root.GetProperty("machineHash").GetString() ?? "",
                Product: root.GetProperty("product").GetString() ?? "",
                IssuedAt: root.GetProperty("issuedAt").GetString() ?? "",
                TxnId: root.GetProperty("txnId").GetString() ?? "");
        }
        catch
        {
            return (false, null, "Activation code payload is malformed.");
        }

        // The product is checked twice: once on the unsigned prefix above and once here inside the
        // signed payload. Only the signed check is covered by the signature.
        if (!string.Equals(payload.Product, "WNF", StringComparison.Ordinal))
        {
            return (false, null, "This activation code is for a different product.");
        }
        // The comparison ignores case, matching how the trial copies compare hashes in
        // StringEqualsCI.
        if (!string.Equals(payload.MachineHash, currentHash, StringComparison.OrdinalIgnoreCase))
        {
            return (false, null, "This activation code is bound to a different PC.");
        }

        return (true, payload, null);
    }

    // ---- Trial state ----

    private static Result EvaluateTrial(string currentHash)
    {
        var blobs = ReadSurvivingTrialBlobs(currentHash);

        // No valid copy matches this machine, whether the copies are missing, fail the HMAC check
        // or belong to another hash. Either way the 10-day countdown starts from now.
        if (blobs.Count == 0)
        {
            // First launch — no valid surviving copies.
            var now = DateTime.UtcNow;
            WriteBoth(new TrialBlob(now, now, currentHash));
            return new Result(Status.Trial, 10, null, currentHash);
        }

        DateTime firstRun = blobs[0].FirstRun;
        DateTime lastSeen = blobs[0].LastSeen;
        for (var i = 1; i < blobs.Count; i++)
        {
            // FirstRun uses the earliest value and LastSeen the latest. Deleting or rewriting only
            // one of the two copies therefore cannot extend the trial.
            if (blobs[i].FirstRun < firstRun) firstRun = blobs[i].FirstRun;
            if (blobs[i].LastSeen > lastSeen) lastSeen = blobs[i].LastSeen;
        }

        var utcNow = DateTime.UtcNow;
        // Uses the latest LastSeen across both copies. With LastSeen at 12:00 and the one-hour
        // slack, a clock reading 11:30 passes, but 10:59 is treated as rolled back.
        if (utcNow < lastSeen - ClockRollbackSlack)
        {
            // Clock rolled backwards past any plausible DST/NTP slack. The deterministic
            // path here is "trial expired" — the user cannot re-run the 10-day countdown
            // by aging their clock. Do NOT touch or advance stored LastSeen.
            return new Result(Status.TrialExpired, 0, null, currentHash);
        }

        // Whole days are rounded down. For example, a FirstRun 9.5 days ago gives daysUsed 9 and
        // daysLeft 1, while exactly 10.0 days gives daysLeft 0, which counts as expired below.
        var daysUsed = (int)Math.Floor((utcNow - firstRun).TotalDays);
        var daysLeft = 10 - daysUsed;

        // Store LastSeen = max(LastSeen, now).
        WriteBoth(new TrialBlob(firstRun, utcNow > lastSeen ? utcNow : lastSeen, currentHash));

        if (daysLeft <= 0)
        {
            return new Result(Status.TrialExpired, 0, null, currentHash);
        }

        return new Result(Status.Trial, daysLeft, null, currentHash);
    }

    /// <summary>
    /// Reads every surviving, correctly-signed trial copy whose MachineHash matches
    /// <paramref name="currentHash"/>. "Surviving" = the file exists AND it passes
    /// HMAC verification AND the stored payload parses cleanly.
    /// </summary>
    private static List<TrialBlob> ReadSurvivingTrialBlobs(string currentHash)
    {
        var result = new List<TrialBlob>(2);

        // Each copy is checked independently against this machine's hash. A copy carried over from
        // another PC is dropped as if it were missing.
        var fileBlob = ReadAndVerify(ReadTrialFile());
        if (fileBlob is not null && StringEqualsCI(fileBlob.MachineHash, currentHash))
        {
            result.Add(fileBlob);
        }

        var regBlob = ReadAndVerify(ReadTrialRegistry());
        if (regBlob is not null && StringEqualsCI(regBlob.MachineHash, currentHash))
        {
            result.Add(regBlob);
        }

        return result;
    }

    private static bool StringEqualsCI(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns null if the blob's HMAC doesn't verify.</summary>
    private static TrialBlob? ReadAndVerify(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return null;

        TrialDiskShape? shape;
        try { shape = JsonSerializer.Deserialize<TrialDiskShape>(rawJson); }
        catch { return null; }
        // Deserialize returns null for a JSON "null" literal, and this line rejects that case.
        if (shape == null) return null;

        // The tag covers the stored strings exactly as written, so any edit to the dates or hash
        // in either copy breaks verification. This text must stay byte-identical to the canonical
        // string built in Serialize, including the "|" separators and field order.
        var canonical = $"{shape.firstRun}|{shape.lastSeen}|{shape.machineHash}";
        byte[] expected, given;
        try
        {
            using var hmac = new HMACSHA256(LicensingConstants.TrialHmacSecret);
            expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        }
        catch { return null; }
        try { given = Convert.FromBase64String(shape.hmac); }
        catch { return null; }
        // Constant-time comparison. If the stored tag decodes to a different length from the
        // computed one, this returns false rather than throwing.
        if (!CryptographicOperations.FixedTimeEquals(expected, given)) return null;

        // RoundtripKind keeps the UTC "Z" suffix written by Serialize's "o" format, so
        // ToUniversalTime below does not shift the value.
        if (!DateTime.TryParse(shape.firstRun, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var first)) return null;
        if (!DateTime.TryParse(shape.lastSeen, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var last)) return null;

        return new TrialBlob(first.ToUniversalTime(), last.ToUniversalTime(), shape.machineHash);
    }

    private static string Serialize(TrialBlob blob)
    {
        // The round-trip "o" format keeps full tick precision. The string that gets signed is
        // exactly the string that is stored.
        var first = blob.FirstRun.ToUniversalTime().ToString("o");
        var last = blob.LastSeen.ToUniversalTime().ToString("o");
        var canonical = $"{first}|{last}|{blob.MachineHash}";
        using var hmac = new HMACSHA256(LicensingConstants.TrialHmacSecret);
        var tag = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        var shape = new TrialDiskShape
        {
            firstRun = first,
            lastSeen = last,
            machineHash = blob.MachineHash,
            hmac = tag,
        };
        return JsonSerializer.Serialize(shape);
    }

    private static void WriteBoth(TrialBlob blob)
    {
        // The same serialized text goes to both locations, so the two copies agree whenever both
        // writes succeed.
        var raw = Serialize(blob);
        try
        {
            var file = GetTrialFilePath();
            EnsureFolder(file);
            File.WriteAllText(file, raw);
        }
        catch { /* file write failure is non-fatal — registry write may still succeed */ }

        try
        {
            // CreateSubKey opens the key if it already exists, so repeated writes overwrite the
            // "Settings" value in place.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                "Software\\Classes\\CLSID\\{8C3F1D72-5A4E-4F1B-A2C8-6E9D3B7F1A4C}", writable: true);
            key?.SetValue(
                "Settings",
                raw,
                Microsoft.Win32.RegistryValueKind.String);
        }
        catch { /* registry write failure is non-fatal — file write may still succeed */ }
    }

    private static string? ReadTrialFile()
    {
        try
        {
            var path = GetTrialFilePath();
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadTrialRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Classes\\CLSID\\{8C3F1D72-5A4E-4F1B-A2C8-6E9D3B7F1A4C}");
            // A value stored under any type other than a string is ignored and reads as absent.
            return key?.GetValue("Settings") as string;
        }
        catch
        {
            return null;
        }
    }

    private static string GetTrialFilePath()
        => Path.Combine(GetLocalAppDataFolder(), "trial.dat");

    private static string GetLicenseFilePath()
        => Path.Combine(GetLocalAppDataFolder(), "license.dat");

    private static string GetLocalAppDataFolder()
        => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WindowsNotificationFixer");

    private static void EnsureFolder(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        // Creating the folder is needed before the first write to either the license file or the
        // trial file.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    // ---- Base64URL (RFC 4648 §5) ----

    private static byte[] Base64UrlDecode(string s)
    {
        // Undo the URL-safe substitutions and re-pad.
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. For example, "QQ" becomes "QQ==" and decodes
        // to one byte. A length with remainder 1 gets no padding, so FromBase64String throws, and
        // the caller reports the code as malformed.
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
        }
        return Convert.FromBase64String(t);
    }

    private sealed record LicensePayload(
        string Email,
        string MachineHash,
        string Product,
        string IssuedAt,
        string TxnId);

    private sealed record TrialBlob(
        DateTime FirstRun,
        DateTime LastSeen,
        string MachineHash);

    private sealed class TrialDiskShape
    {
        public string firstRun { get; set; } = "";
        public string lastSeen { get; set; } = "";
        public string machineHash { get; set; } = "";
        public string hmac { get; set; } = "";
    }
}
