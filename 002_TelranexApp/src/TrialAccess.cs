/*
 * Runs a 30-day per-user trial whose start time and latest seen time are kept twice, in a
 * current-user registry value and in a local file, each encrypted with DPAPI. Check takes a named
 * per-user mutex, reads both copies, merges them and writes back any copy that differs. The
 * instance keeps the last effective time with a monotonic timestamp, so later checks in the same
 * process move forward even if the wall clock goes back. It can also still report expiry when
 * storage is briefly locked.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Telranex.App;

internal sealed class TrialAccess(string registryPath, string filePath, TimeProvider clock)
{
    internal static readonly bool Enabled = true;

    private static readonly byte[] Entropy = "BelnoRix/Telranex/Trial/v1"u8.ToArray();
    private static readonly TimeSpan Duration = TimeSpan.FromDays(30);
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(2);
    private static readonly TrialStatus Unavailable = new TrialStatus(0, TrialVerificationFailure.InvalidState);
    private const string ValueName = "State";
    private string registryPath = registryPath;
    private string filePath = filePath;
    private TimeProvider clock = clock;
    /// <summary>
    /// Set by each successful check: effective UTC ticks, the monotonic timestamp they were taken
    /// at, and the expiry; zero means no check has succeeded yet in this instance.
    /// </summary>
    private long observedTicks;
    private long observedAt;
    private long observedExpiry;

    public static TrialAccess ForCurrentUser()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new TrialAccess(
            @"Software\BelnoRix\TelranexTrial",
            local.Length == 0 ? "" : Path.Combine(local, "BelnoRix", "Telranex Trial", "state"),
            TimeProvider.System);
    }

    public TrialStatus Check(bool startIfMissing = true)
    {
        // ForCurrentUser gives an empty path when there is no local application data folder.
        if (filePath.Length == 0) return Unavailable;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // The mutex name carries the user's SID, so all processes of that user share one lock.
            using var mutex = new Mutex(false, @"Global\Telranex.Trial." + identity.User?.Value);
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(3))) return TemporaryFailure(); }
            catch (AbandonedMutexException) { }
            // Corrupt, undecryptable or unreadable state ends as Unavailable, while other
            // IOExceptions are treated as temporary.
            try { return CheckUnderLock(startIfMissing); }
            finally { mutex.ReleaseMutex(); }
        }
        catch (Exception exception) when (
            exception is InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or
                CryptographicException or FormatException) { return Unavailable; }
        catch (IOException) { return TemporaryFailure(); }
    }

    public async Task<TrialStatus> CheckRunningAsync()
    {
        // At most three attempts are made, one second apart on the injected clock, and only
        // TemporaryAccess triggers a retry.
        for (var attempt = 1; ; attempt++)
        {
            var status = await Task.Run(() => Check(false)).ConfigureAwait(false);
            if (status.Failure != TrialVerificationFailure.TemporaryAccess || attempt == 3) return status;
            await Task.Delay(TimeSpan.FromSeconds(1), clock).ConfigureAwait(false);
        }
    }

    private TrialStatus TemporaryFailure()
    {
        // Once a check has succeeded, a locked store can still report expiry: the later of wall
        // time and the monotonically advanced last effective time is compared with the stored
        // expiry.
        if (observedExpiry != 0 && Math.Max(
                clock.GetUtcNow().UtcTicks, observedTicks + clock.GetElapsedTime(observedAt).Ticks) >= observedExpiry)
            return new TrialStatus(0, TrialVerificationFailure.None);
        return new TrialStatus(0, TrialVerificationFailure.TemporaryAccess);
    }

    private TrialStatus CheckUnderLock(bool startIfMissing)
    {
        using var key = Registry.CurrentUser.OpenSubKey(registryPath);
        var value = key?.GetValue(ValueName);
        // A registry value that is not binary is rejected rather than treated as missing.
        var registry = value is byte[] raw ? (TrialRecord?)Decode(raw) : value is null
            ? null : throw new InvalidDataException("Invalid trial registry value.");
        var file = ReadFile();
        // Both copies gone after a successful check in this process means they were removed, so no
        // new trial is started.
        if (registry is null && file is null && (!startIfMissing || observedTicks != 0))
            return Unavailable;

        var now = clock.GetUtcNow().UtcTicks;
        var timestamp = clock.GetTimestamp();
        var started = Math.Min(registry?.Started ?? long.MaxValue, file?.Started ?? long.MaxValue);
        if (started == long.MaxValue) started = now;
        var seen = Math.Max(registry?.Seen ?? started, file?.Seen ?? started);
        // The monotonic estimate keeps the effective time from going backwards while this instance
        // lives.
        var boot = observedTicks == 0 ? seen : observedTicks + clock.GetElapsedTime(observedAt, timestamp).Ticks;
        var effective = Math.Max(now, Math.Max(seen, boot));
        var expiry = started + Duration.Ticks;
        // Before expiry, a wall clock more than two minutes behind the seen time is refused; with
        // seen at 10:00, 9:57 fails and 9:59 passes.
        if (effective < expiry && now < seen - ClockTolerance.Ticks) return Unavailable;

        observedTicks = effective;
        observedAt = timestamp;
        observedExpiry = expiry;
        // The seen time is rewritten only after at least a minute of progress or when expiry is
        // first crossed, which keeps writes rare.
        var stored = effective - seen >= TimeSpan.TicksPerMinute || effective >= expiry && seen < expiry
            ? effective
            : seen;
        var record = new TrialRecord(started, stored);
        // Only a copy that differs is rewritten, so a deleted or stale copy is restored from the
        // other.
        if (record != registry || record != file)
        {
            var bytes = Encode(record);
            if (record != registry)
            {
                using var write = Registry.CurrentUser.CreateSubKey(registryPath);
                write.SetValue(ValueName, bytes, RegistryValueKind.Binary);
            }
            if (record != file)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                AtomicFiles.WriteTextAsync(filePath, Convert.ToBase64String(bytes), CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        // Days round up: 29.5 days left reports 30, and one tick left reports 1.
        return new TrialStatus(
            effective >= expiry ? 0 : (int)Math.Ceiling((expiry - effective) / (double)TimeSpan.TicksPerDay),
            TrialVerificationFailure.None);
    }

    private TrialRecord? ReadFile()
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // A file over 4096 bytes is rejected before reading; bad Base64 throws
            // FormatException, which Check maps to Unavailable.
            if (stream.Length > 4096) throw new InvalidDataException("Invalid trial file length.");
            using var reader = new StreamReader(stream);
            return Decode(Convert.FromBase64String(reader.ReadToEnd()));
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static TrialRecord Decode(byte[] blob)
    {
        if (blob.Length > 4096 || blob.Length == 0) throw new InvalidDataException("Invalid trial record length.");
        var plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
        if (plain.Length != 16) throw new InvalidDataException("Invalid trial record format.");
        var started = BinaryPrimitives.ReadInt64LittleEndian(plain);
        var seen = BinaryPrimitives.ReadInt64LittleEndian(plain.AsSpan(8));
        // Start must be positive and no later than seen, and seen must fit in DateTimeOffset.
        if (started <= 0 || started > seen || seen > DateTimeOffset.MaxValue.UtcTicks)
            throw new InvalidDataException("Invalid trial timestamps.");
        return new TrialRecord(started, seen);
    }

    private static byte[] Encode(TrialRecord record)
    {
        var plain = new byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(plain, record.Started);
        BinaryPrimitives.WriteInt64LittleEndian(plain.AsSpan(8), record.Seen);
        return ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
    }

    private readonly record struct TrialRecord(long Started, long Seen);
}
