using System;
using System.IO;
using System.Linq;
using System.Threading;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Logging;

namespace CytaVex.Apps.Services;

/// <summary>
/// Backs up the app's local data (the settings file) into a backups folder beside it: once at start,
/// then every <see cref="Interval"/>, keeping the newest <see cref="KeptBackups"/>. One timer however often it starts.
/// </summary>
public static class AutoBackupScheduler
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    public const int KeptBackups = 10;
    private static Timer? _timer;

    public static void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(_ => BackUp(), null, TimeSpan.Zero, Interval);
    }

    private static void BackUp()
    {
        try
        {
            var source = AppSettingsManager.Instance.FilePath;
            if (!File.Exists(source)) return;
            var folder = Path.Combine(Path.GetDirectoryName(source)!, "backups");
            Directory.CreateDirectory(folder);
            File.Copy(source, Path.Combine(folder, $"appsettings-{DateTime.Now:yyyyMMdd-HHmmss}.json"), true);
            foreach (var old in Directory.GetFiles(folder).OrderByDescending(f => f).Skip(KeptBackups))
                File.Delete(old);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Auto backup failed");
        }
    }
}
