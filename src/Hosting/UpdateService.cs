/*
 * Runs update checks, content update application and installer download for the desktop host. All
 * visible state lives in one Status object that is changed only under _gate through Set and read
 * through Current as a copy, so callers get snapshots rather than the live object. A timer starts
 * quiet checks, and Apply runs the update on a background task whose cancellation source Dispose
 * cancels. State moves among idle, checking, available, applying, done and error. The installer
 * download runs on its own, is flagged by AppDownloading and ends by raising InstallerReady.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using Dorvitix.Core.Persian;
using Dorvitix.Core.Sync;

namespace Dorvitix.Core.Hosting;

// لایهٔ میزبان برای به‌روزرسانی: بررسیِ زمان‌بندی‌شده، اعمال به‌روزرسانیِ محتوا در پس‌زمینه،
// و دریافت نسخهٔ تازهٔ برنامه.
public sealed class UpdateService : IDisposable
{
    private readonly DesktopHost _host;
    private readonly Timer _timer;
    /// <summary>
    /// Replaced on each Apply. Only Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// The most recent apply task. Dispose waits on it.
    /// </summary>
    private Task? _applying;
    private readonly object _gate = new();
    /// <summary>
    /// Shared mutable state, read or written only while holding _gate.
    /// </summary>
    private Status _status = new();

    /// <summary>
    /// With start set to false, the timer gets an infinite due time and period, so no automatic
    /// check ever runs.
    /// </summary>
    public UpdateService(DesktopHost host, bool start = true)
    {
        _host = host;
        // بررسیِ خیلی زودرس، هنگام آغاز برنامه، مزاحم می‌شود و خطای اینترنت می‌دهد — یک بار
        // بعد از ۶ ثانیه و سپس هر ۶ ساعت.
        _timer = start
            ? new Timer(_ => _ = CheckAsync(quiet: true), null,
                TimeSpan.FromSeconds(6), TimeSpan.FromHours(6))
            : new Timer(_ => { }, null, -1, -1);
    }

    // مسیر فایل نصبِ دریافت‌شده، پس از بررسیِ درستیِ آن.
    public event Action<string>? InstallerReady;

    /// <summary>
    /// MemberwiseClone is shallow, so the copy's Manifest is the same object as the live one.
    /// </summary>
    public Status Current { get { lock (_gate) return _status.Copy(); } }

    /// <summary>
    /// The delegate runs under the lock, so it must stay short and must not await.
    /// </summary>
    private void Set(Action<Status> change)
    {
        lock (_gate) change(_status);
    }

    /// <summary>
    /// Builds a new client for each operation with the given timeout. Each caller disposes it
    /// through using.
    /// </summary>
    private UpdateClient Client(TimeSpan timeout) =>
        new(_host.Settings.UpdateServerUrl, timeout, _host.AppVersion);

    /// <summary>
    /// A quiet check skips itself when auto-checking is off or no network is seen. A quiet check
    /// also never sets checking, so it changes visible state only when it finds something or clears
    /// a leftover checking.
    /// </summary>
    public async Task<Status> CheckAsync(bool quiet = false)
    {
        if (quiet && (!_host.Settings.AutoCheckUpdates || !NetworkAvailable()))
            return Current;
        lock (_gate)
        {
            // A check or apply already in progress makes this call return the current snapshot
            // without touching the network.
            if (_status.State is "applying" or "checking") return _status.Copy();
            if (!quiet) _status.State = "checking";
        }
        using var client = Client(TimeSpan.FromSeconds(15));
        // The network call runs outside the lock, so Apply or Dismiss can change the state
        // meanwhile; the callback below rechecks before writing.
        var result = await _host.Updater.CheckAsync(client, _host.AppVersion);
        Set(status =>
        {
            status.CheckedAt = JalaliNow();
            // An apply started while this check ran owns the state until it ends.
            if (status.State == "applying") return;
            if (result.Error is not null)
            {
                // Errors from quiet checks are not shown. Only a checking state left by a
                // non-quiet check is reset to idle.
                if (!quiet) { status.State = "error"; status.Error = "اتصال به سایت برقرار نشد: " + result.Error; }
                else if (status.State == "checking") status.State = "idle";
                return;
            }
            status.Manifest = result.Manifest;
            // Counts are kept only when content is reported available. Otherwise, or when the
            // manifest is null, they become 0.
            status.PendingTexts = result.ContentAvailable ? result.Manifest?.Content.PendingTexts ?? 0 : 0;
            status.PendingDeletes = result.ContentAvailable ? result.Manifest?.Content.PendingDeletes ?? 0 : 0;
            status.IndexAvailable = result.IndexAvailable;
            status.AppVersion = result.AppAvailable ? result.Manifest?.App.LatestVersion : null;
            status.AppNotes = result.AppAvailable ? result.Manifest?.App.ReleaseNotesFa : null;
            // A newer app version alone does not make the state available. Dismissed is cleared
            // only on entering available, so a dismissal survives repeated checks that keep
            // finding the same update.
            if (result.ContentAvailable || result.IndexAvailable)
            {
                if (status.State != "available") status.Dismissed = false;
                status.State = "available";
            }
            else if (status.State is "checking" or "available" or "error")
                status.State = "idle";
            status.Error = null;
        });
        return Current;
    }

    /// <summary>
    /// The state is set to applying under the lock before the task starts, so a second Apply in the
    /// meantime returns at the first check.
    /// </summary>
    public Status Apply()
    {
        lock (_gate)
        {
            if (_status.State == "applying") return _status.Copy();
            _status.State = "applying";
            _status.Progress = "در حال اتصال به سایت…";
            _status.Error = null;
            _status.Message = null;
            _status.Dismissed = false;
            _running = new CancellationTokenSource();
        }
        var token = _running!.Token;
        _applying = Task.Run(async () =>
        {
            try
            {
                using var client = Client(TimeSpan.FromMinutes(5));
                // Each progress report overwrites the Progress text. Progress<T> posts reports to
                // the context captured here or to the thread pool.
                var result = await _host.Updater.ApplyAsync(
                    client,
                    new Progress<ContentUpdateProgress>(step => Set(status => status.Progress = step.Message)),
                    token);
                // The host's post-update step runs before the state is marked done.
                _host.AfterUpdate();
                Set(status =>
                {
                    status.State = "done";
                    status.Message = result.Message;
                    // Pending counts and the index flag are cleared, but AppVersion and AppNotes
                    // are left as they are.
                    status.PendingTexts = 0;
                    status.PendingDeletes = 0;
                    status.IndexAvailable = false;
                    status.Progress = null;
                });
            }
            catch (Exception ex)
            {
                _host.Log(ex);
                Set(status =>
                {
                    status.State = "error";
                    // Network failures, timeouts and cancellation all get one fixed connection
                    // message. Any other exception shows its own message.
                    status.Error = ex is HttpRequestException or TaskCanceledException
                        ? "اتصال به سایت قطع شد؛ آنچه رسیده بود نگه داشته شد و با «تلاش دوباره» از همان‌جا ادامه می‌یابد."
                        : ex.Message;
                    status.Progress = null;
                });
            }
        }, token);
        return Current;
    }

    /// <summary>
    /// From done or error, the state returns to available if anything is still pending, otherwise
    /// to idle. For example, an error with PendingTexts 3 becomes available with Dismissed true. In
    /// any other state, only Dismissed is set.
    /// </summary>
    public Status Dismiss()
    {
        Set(status =>
        {
            if (status.State is "done" or "error")
            {
                status.State = (status.PendingTexts > 0 || status.PendingDeletes > 0 || status.IndexAvailable)
                    ? "available" : "idle";
                status.Dismissed = status.State == "available";
            }
            else
                status.Dismissed = true;
        });
        return Current;
    }

    // دریافت نسخهٔ تازهٔ برنامه در پس‌زمینه و اعلام مسیر فایل نصب.
    public Status InstallApp()
    {
        // Uses the manifest from the last successful check. Without one, or without a download
        // URL, nothing happens.
        var manifest = Current.Manifest;
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.App.DownloadUrl)) return Current;
        Set(status => status.AppDownloading = true);
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = Client(TimeSpan.FromMinutes(30));
                var bytes = await client.DownloadAsync(manifest.App.DownloadUrl, null, CancellationToken.None);
                // The hex SHA-256 is compared without regard to case. A missing hash counts as a
                // mismatch, so no file is written.
                if (string.IsNullOrWhiteSpace(manifest.App.Sha256) ||
                    !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
                        manifest.App.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("فایل نصب دریافت‌شده با نسخهٔ سایت یکی نیست؛ دوباره تلاش کنید.");
                // Named by version in the temp folder. WriteAllBytesAsync replaces any file
                // already there.
                var path = Path.Combine(Path.GetTempPath(), $"Dorvitix-Setup-{manifest.App.LatestVersion}.exe");
                await File.WriteAllBytesAsync(path, bytes);
                // Raised on a thread-pool thread, not on the caller's thread.
                InstallerReady?.Invoke(path);
            }
            catch (Exception ex)
            {
                _host.Log(ex);
                // A failed download overwrites whatever update state was showing with error.
                Set(status => { status.State = "error"; status.Error = "دریافت نسخهٔ تازهٔ برنامه انجام نشد: " + ex.Message; });
            }
            finally
            {
                // Clears the flag whether the download worked or failed.
                Set(status => status.AppDownloading = false);
            }
        });
        return Current;
    }

    /// <summary>
    /// Only reports whether some network interface is up, not whether the update server can be
    /// reached. A lookup failure counts as no network.
    /// </summary>
    public static bool NetworkAvailable()
    {
        try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch (System.Net.NetworkInformation.NetworkInformationException) { return false; }
    }

    /// <summary>
    /// Local time, shown as a Jalali date followed by the hour and minute in Persian digits.
    /// </summary>
    private static string JalaliNow()
    {
        var now = DateTime.Now;
        return JalaliCalendarHelper.IsoToJalali(now.ToString("yyyy-MM-dd")) +
            " ساعت " + PersianNormalizer.ToPersianDigits(now.ToString("HH:mm"));
    }

    public void Dispose()
    {
        _timer.Dispose();
        // Cancels the running apply and waits for it, so the databases it writes are not closed
        // under it; the apply reports the cancellation as a connection error through its catch.
        _running?.Cancel();
        if (_applying is not null) Task.WaitAny(_applying);
    }

    /// <summary>
    /// Snapshot type for the UI. State is one of the strings set above, and the nullable counts
    /// stay null until a check fills them.
    /// </summary>
    public sealed class Status
    {
        public string State { get; set; } = "idle";
        public int? PendingTexts { get; set; }
        public int? PendingDeletes { get; set; }
        public bool IndexAvailable { get; set; }
        public string? AppVersion { get; set; }
        public string? AppNotes { get; set; }
        public bool AppDownloading { get; set; }
        public string? Progress { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
        public string? CheckedAt { get; set; }
        public bool Dismissed { get; set; }
        internal UpdateManifest? Manifest { get; set; }
        public Status Copy() => (Status)MemberwiseClone();
    }
}
