using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;

namespace Harbor.Services;

/// <summary>
/// The Pro license is a Microsoft Store add-on. The Store reports the user's ownership, and the app keeps
/// a time-limited, locally sealed record of the last confirmation so Pro keeps working offline.
/// Without Pro, a trial runs from the first launch and then the app falls back to the basic edition.
/// </summary>
static class LicenseService
{
    /// <summary>The add-on's InAppOfferToken in Partner Center.</summary>
    public const string ProOfferToken = "harbor.pro";

    /// <summary>Pro stays active for fourteen days after it was last confirmed by the Store.</summary>
    static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    static StoreContext? _context;
    static Timer? _expiry;

    static LicenseInfo? _current;
    public static LicenseInfo Current
    {
        // The first read evaluates only the local records, without asking the Store, and writes to
        // the vault as a side effect.
        get => _current ??= Local(null);
        private set => _current = value;
    }

    /// <summary>Raised whenever a refresh changes the license kind.</summary>
    public static event Action? Changed;

    /// <summary>When this install was first seen.</summary>
    public static DateTime FirstRun => LicenseVault.TrialStart();

    /// <summary>How long the trial lasts.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    /// <summary>Asks the Store, then re-evaluates and reschedules the trial's end.</summary>
    public static async Task<LicenseInfo> RefreshAsync()
    {
        var license = Local(await StoreSaysProAsync());
        // Compare before assigning; the first access to Current may itself compute Local(null).
        bool changed = license.Kind != Current.Kind;
        Current = license;
        if (changed) Changed?.Invoke();
        ScheduleTrialEnd();
        return license;
    }

    /// <summary>
    /// Turns what the Store reported into what we now believe. <c>true</c> records a fresh Store confirmation;
    /// <c>false</c> means the Store was reached and says the add-on is no longer there; <c>null</c> means the
    /// Store could not be reached (no network, unpackaged build): the last confirmation, if recent, still counts.
    /// </summary>
    static LicenseInfo Local(bool? storeSaysPro)
    {
        // true writes a fresh confirmation and starts a new grace period. false deletes the
        // confirmation from both places. null falls back to the grace check below.
        if (storeSaysPro == true)
        {
            LicenseVault.ConfirmPro();
            return new LicenseInfo(LicenseKind.Pro);
        }
        if (storeSaysPro == false)
            LicenseVault.ForgetPro();
        else if (LicenseVault.ProConfirmedAt() is { } confirmed && (DateTime.UtcNow - confirmed) < OfflineGrace)
            return new LicenseInfo(LicenseKind.Pro);

        TimeSpan remaining = (LicenseVault.TrialStart() + TrialLength) - DateTime.UtcNow;
        // TrialStart runs first, and on a first run it also writes the last seen time, so this
        // check then sees an equal value and does not flag it.
        if (LicenseVault.ClockWasTurnedBack())
            remaining = TimeSpan.Zero;
        return remaining > TimeSpan.Zero
            ? new LicenseInfo(LicenseKind.Trial, remaining)
            : new LicenseInfo(LicenseKind.Basic);
    }

    /// <summary>The Store's answer about the Pro add-on: <c>true</c> owned, <c>false</c> not, <c>null</c> the Store could not be reached or would not answer.</summary>
    static async Task<bool?> StoreSaysProAsync()
    {
        if (!IsPackaged || !IsStoreSigned) return null; // unpackaged (development) or sideloaded build, not the Store's software

        try
        {
            var app = await Context().GetAppLicenseAsync();
            if (app == null) return null;
            // An active license for the Pro add-on.
            foreach (var license in app.AddOnLicenses.Values)
                if (license.IsActive && string.Equals(license.InAppOfferToken, ProOfferToken, StringComparison.OrdinalIgnoreCase))
                    return true;
            // The Store answered but no active Pro license matched, so Local will delete the
            // stored confirmation.
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the Store license", ex);
            return null;
        }
    }

    /// <summary>The Pro add-on as the Store sells it (title, description, price in the user's currency). Null when unpackaged, signed outside the Store, or the Store declines.</summary>
    public static async Task<StoreProduct?> ProProductAsync()
    {
        if (!IsPackaged || !IsStoreSigned) return null;

        try
        {
            var result = await Context().GetAssociatedStoreProductsAsync(new[] { "Durable" });
            return result.Products.Values.FirstOrDefault(p =>
                string.Equals(p.InAppOfferToken, ProOfferToken, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the Pro add-on", ex);
            return null;
        }
    }

    /// <summary>Opens Harbor's Store page.</summary>
    static void OpenStorePage()
    {
        try { Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?productid=YOUR_STORE_PRODUCT_ID") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Could not open the Store page", ex); }
    }

    /// <summary>The Store's own purchase window for Pro, owned by our window. <c>true</c> when ownership could be confirmed; a change of license is raised through <see cref="Changed"/>.</summary>
    public static async Task<bool> PurchaseProAsync(IntPtr owner)
    {
        if (!IsPackaged || !IsStoreSigned) { OpenStorePage(); return false; }

        try
        {
            var context = Context();
            // A desktop process must tie the StoreContext to a window before the Store can show
            // its dialogs.
            InitializeWithWindow.Initialize(context, owner);
            var product = await ProProductAsync();
            if (product == null)
            {
                Log.Error("The Harbor Pro add-on was not found in the Store", null);
                MessageBox.Show(
                    "Harbor Pro isn't available in the Microsoft Store yet. It's coming soon: the free dock keeps working meanwhile.",
                    "Harbor Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            var result = await context.RequestPurchaseAsync(product.StoreId);
            Log.Info($"Store purchase result: {result.Status}");
            // The purchase status is only logged; ownership is what the Store reports on a fresh
            // refresh.
            return (await RefreshAsync()).Kind == LicenseKind.Pro;
        }
        catch (Exception ex)
        {
            Log.Error("Store purchase failed", ex);
            return false;
        }
    }

    /// <summary>The Store's own rating window, owned by our window. The Store decides when it may appear.</summary>
    public static async Task RequestReviewAsync(IntPtr owner)
    {
        if (!IsPackaged || !IsStoreSigned) return;

        try
        {
            var context = Context();
            InitializeWithWindow.Initialize(context, owner);
            var result = await context.RequestRateAndReviewAppAsync();
            Log.Info($"Review prompt: {result.Status}");
        }
        catch (Exception ex)
        {
            Log.Error("Review prompt failed", ex);
        }
    }

    /// <summary>The Store's review page for this app. Null when unpackaged.</summary>
    public static Uri? ReviewUri => !IsPackaged ? null
        : new Uri("ms-windows-store://review/?PFN=" + Uri.EscapeDataString(PackageFamilyName() ?? ""));

    /// <summary>
    /// When the Store is not reachable the license has to change on its own at the trial's end,
    /// without waiting for the next refresh: one timer re-evaluates a few seconds after it.
    /// </summary>
    static void ScheduleTrialEnd()
    {
        // Only one trial-end timer is ever pending; each refresh replaces it.
        _expiry?.Dispose();
        _expiry = null;
        if (Current.Kind != LicenseKind.Trial) return;

        // Firing five seconds after the end makes sure Local sees no time left. At the exact end,
        // a few milliseconds could still count as Trial.
        var remaining = Current.TrialRemaining + TimeSpan.FromSeconds(5);
        // A trial of fourteen days plus five seconds never exceeds twenty days, so a longer wait
        // comes from an inconsistent clock and no timer is set.
        if (remaining > TimeSpan.FromDays(20)) return; // longer than any trial: the clock cannot be trusted
        var dispatcher = Application.Current?.Dispatcher;
        // The timer fires on a pool thread; the refresh and Changed run through the dispatcher.
        // Without an Application the callback does nothing.
        _expiry = new Timer(_ => dispatcher?.BeginInvoke(() => _ = RefreshAsync()), null, remaining, Timeout.InfiniteTimeSpan);
    }

    static StoreContext Context()
    {
        if (_context != null) return _context;
        _context = StoreContext.GetDefault();
        // A purchase or refund anywhere re-evaluates here; the event arrives on a Store thread.
        var dispatcher = Application.Current?.Dispatcher;
        // Registered once, because the context is created once and cached.
        _context.OfflineLicensesChanged += (_, _) => dispatcher?.BeginInvoke(() => RefreshAsync());
        return _context;
    }

    /// <summary>A packaged process has a package identity; the Store only serves packaged processes.</summary>
    public static bool IsPackaged { get; } = DetectPackage();

    /// <summary>Only a package signed by the Store gets answers from the Store: sideloaded and unsigned development builds do not.</summary>
    public static bool IsStoreSigned { get; } = DetectStoreSignature();

    static bool DetectPackage()
    {
        int length = 0;
        // With a zero length and no buffer, the call only reports whether a package identity
        // exists.
        return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
    }

    static bool DetectStoreSignature()
    {
        if (!DetectPackage()) return false;
        // Package.Current throws in a process without a package identity; that counts as not
        // Store-signed.
        try { return Package.Current.SignatureKind == PackageSignatureKind.Store; }
        catch { return false; }
    }

    static string? PackageFamilyName()
    {
        int length = 0;
        // The first call reports the needed length, including the terminating null character.
        if (GetCurrentPackageFamilyName(ref length, null) != ErrorInsufficientBuffer) return null;
        var name = new char[length];
        if (GetCurrentPackageFamilyName(ref length, name) != 0) return null;
        // Drop the terminator: a reported length of 20 gives 19 characters.
        return new string(name, 0, length - 1);
    }

    const int AppModelErrorNoPackage = 15700;
    const int ErrorInsufficientBuffer = 122;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "GetCurrentPackageFullName")]
    static extern int GetCurrentPackageFullName(ref int length, char[]? name);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "GetCurrentPackageFamilyName")]
    static extern int GetCurrentPackageFamilyName(ref int length, char[]? name);
}

/// <summary>
/// Where trials and Pro confirmations live so a reinstall does not forget them: HKCU plus a file under
/// LocalAppData, each value signed with an HMAC whose key mixes this machine's identity and the user's.
/// The seal holds against a casual editor; a determined one can delete the record (the trial restarts)
/// or tamper with it (the seal fails). Setting the clock back never helps: the latest timestamp ever seen
/// anchors the schedule.
/// </summary>
static class LicenseVault
{
    const string KeyPath = @"Software\obvibex\Harbor";

    const string TrialName = "ts";
    const string ProName = "pc";
    const string SeenName = "ls";

    /// <summary>The first day the trial saw this install.</summary>
    public static DateTime TrialStart()
    {
        var seen = Read(TrialName);
        var now = DateTime.UtcNow;
        if (seen is { } start)
        {
            // A start more than a day ahead of now becomes MinValue, so start plus fourteen days
            // lies far in the past and Local returns Basic.
            if (start > now + TimeSpan.FromDays(1)) return DateTime.MinValue; // an anchor from the future: the trial counts as expired
            // Rewriting the start puts the value Read chose into both places, so a record deleted
            // from one is restored from the other.
            Write(TrialName, start);
            return start;
        }
        Write(TrialName, now);
        Write(SeenName, now);
        return now;
    }

    /// <summary>
    /// True when the clock was turned back since the last launch. Records the latest time ever trusted,
    /// reading every place it is kept: the largest of them cannot be lost to a reinstall or a deleted record.
    /// </summary>
    public static bool ClockWasTurnedBack()
    {
        var now = DateTime.UtcNow;
        var lastSeen = Read(SeenName, latest: true);
        // Up to one day behind the last seen time is tolerated. Last seen at noon on the 10th and
        // now at 13:00 on the 9th is not flagged; 11:00 on the 9th is.
        if (lastSeen is { } seen && now < seen - TimeSpan.FromDays(1))
            return true;
        // The last seen time only moves forward, so a clock set back by less than a day never
        // lowers the anchor.
        if (lastSeen is not { } prior || now > prior)
            Write(SeenName, now);
        return false;
    }

    /// <summary>When the Store last confirmed Pro here; null when it never did.</summary>
    public static DateTime? ProConfirmedAt() => Read(ProName, latest: true);

    public static void ConfirmPro() => Write(ProName, DateTime.UtcNow);

    public static void ForgetPro()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            key?.DeleteValue(ProName, throwOnMissingValue: false);
            // Both copies must go; Read with latest would otherwise still find the other one.
            File.Delete(FilePath(ProName));
        }
        catch { }
    }

    static DateTime? Read(string name, bool latest = false)
    {
        var found = new List<DateTime>();
        // Each location is read on its own, so a failure or a bad seal in one still leaves the
        // other.
        try { using var key = Registry.CurrentUser.OpenSubKey(KeyPath); if (LicenseRecord.Verify(key?.GetValue(name) as string, name, Key) is { } fromKey) found.Add(fromKey); }
        catch { }
        try
        {
            var path = FilePath(name);
            if (File.Exists(path) && LicenseRecord.Verify(File.ReadAllText(path), name, Key) is { } fromFile) found.Add(fromFile);
        }
        catch { }
        // Without latest, the earliest verified value wins and with it the latest. If the registry
        // holds a trial start of March 1 and the file March 5, the trial counts from March 1.
        return found.Count == 0 ? null : latest ? found.Max() : found.Min();
    }

    static void Write(string name, DateTime value)
    {
        // Sign once, so both places store an identical record.
        var record = Sign(name, value);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(name, record);
        }
        catch (Exception ex) { Log.Error("License record (registry) not saved", ex); }
        try
        {
            var path = FilePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, record);
        }
        catch (Exception ex) { Log.Error("License record (file) not saved", ex); }
    }

    static string Sign(string name, DateTime value)
    {
        // The record is "name.ticks.mac". The name is inside the signed text, so a record cannot
        // be moved under another name and still verify.
        var stamp = $"{name}.{value.ToUniversalTime().Ticks}";
        var mac = System.Security.Cryptography.HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(stamp));
        return stamp + "." + Convert.ToBase64String(mac);
    }

    /// <summary>
    /// A key tied to this machine and to this user so a copied record does not verify elsewhere.
    /// </summary>
    static byte[] DeriveKey()
    {
        string machine = "";
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        string user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // If MachineGuid cannot be read, the key depends on the user alone. Any change in machine
        // or user identity makes every existing record fail to verify, and TrialStart then writes
        // a new start.
        return System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"h4rb0r|{machine}|{user}|99s-lic-v1"));
    }

    static readonly byte[] Key = DeriveKey();

    static string FilePath(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obvibex", "Harbor", name + ".dat");
}
