/*
 * Writes timestamped lines both to the BepInEx log source and to a per-session file in the BepInEx
 * root. Step lines go to the file only and serve as breadcrumbs. Init copies the old file to the
 * .prev name, then finds the last STEP line in it and remembers it unless it equals CleanExit.
 * After that it truncates the file and reopens it with auto-flush. Two keyed collections suppress
 * repeats: Once for one-time messages and Throttle for timed errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeTrinkets;

/// <summary>
/// Every step is a line in SpellBrigadeTrinkets.log, flushed immediately, so the last line is where the game was.
/// The previous session's log is kept as SpellBrigadeTrinkets.prev.log, and its last step is reported when that
/// session did not exit cleanly.
/// </summary>
internal static class ModLog
{
    private static ManualLogSource _log;
    private static StreamWriter _file;

    /// <summary>
    /// When the last STEP of the previous file equals this text, Init treats that session as a
    /// clean exit.
    /// </summary>
    public const string CleanExit = "clean exit";

    public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeTrinkets.log");
    public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeTrinkets.prev.log");
    /// <summary>
    /// Stays null when there was no previous file, when it had no STEP line, or when its last step
    /// was CleanExit.
    /// </summary>
    public static string PreviousCrashStep { get; private set; }

    private static readonly HashSet<string> Once = new HashSet<string>();
    private static readonly Dictionary<string, float> Throttle = new Dictionary<string, float>();

    public static void Init(ManualLogSource log)
    {
        _log = log;
        try
        {
            if (File.Exists(FilePath))
            {
                // The copy is made before the file is read and before the writer below truncates
                // it with FileMode.Create.
                File.Copy(FilePath, PreviousFilePath, true);
                string lastStep = null;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // Matches the layout ToFile writes: a timestamp, a space, the level "STEP "
                    // and a space. So "12:00:01.250 STEP  Load: done" yields "Load: done" after
                    // skipping the 7-character marker.
                    var at = line.IndexOf(" STEP  ", StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        lastStep = line[(at + 7)..].Trim();
                    }
                }
                if (lastStep != null && lastStep != CleanExit)
                {
                    PreviousCrashStep = lastStep;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure here only warns; the new file is still opened below.
            log.LogWarning($"Could not read the previous {FilePath}: {ex.Message}");
        }

        try
        {
            // AutoFlush sends every line to disk at once, so the last line survives a hard crash.
            // FileShare.ReadWrite lets other programs read the file while it is open.
            _file = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            _file.WriteLine($"SpellBrigadeTrinkets {Plugin.Version} log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (PreviousCrashStep != null)
            {
                _file.WriteLine($"Previous session did not exit cleanly; its last step was: {PreviousCrashStep} (log kept as SpellBrigadeTrinkets.prev.log)");
            }
        }
        catch (Exception ex)
        {
            log.LogWarning($"Could not open {FilePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// The null-conditional call and ToFile's null check let these run before Init without
    /// throwing. Every level is padded to five characters.
    /// </summary>
    public static void Info(string msg) { _log?.LogInfo(msg); ToFile("INFO ", msg); }
    public static void Warn(string msg) { _log?.LogWarning(msg); ToFile("WARN ", msg); }
    public static void Error(string msg) { _log?.LogError(msg); ToFile("ERROR", msg); }
    public static void Debug(string msg) { _log?.LogDebug(msg); ToFile("DEBUG", msg); }
    /// <summary>
    /// Goes to the file only, not to the BepInEx console.
    /// </summary>
    public static void Step(string msg) => ToFile("STEP ", msg);

    public static void StepOnce(string key, string msg)
    {
        // The "step:" prefix keeps StepOnce keys apart from InfoOnce and WarnOnce keys in the
        // shared Once set.
        if (Once.Add("step:" + key))
        {
            Step(msg);
        }
    }

    public static void InfoOnce(string key, string msg) { if (Once.Add(key)) Info(msg); }
    public static void WarnOnce(string key, string msg) { if (Once.Add(key)) Warn(msg); }

    public static void ErrorThrottled(string key, Exception ex, float now, float seconds = 10f)
    {
        // Only a logged error moves the timestamp forward. With seconds 60, errors at 10, 50 and
        // 70 are logged, skipped (40 is under 60) and logged (60 is not under 60).
        if (Throttle.TryGetValue(key, out var last) && now - last < seconds)
        {
            return;
        }

        Throttle[key] = now;
        Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    private static void ToFile(string level, string msg)
    {
        if (_file == null)
        {
            return;
        }
        try
        {
            // The lock orders writes that come from different threads. Any write exception is
            // swallowed below, so logging never throws into its caller.
            lock (_file)
            {
                _file.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}");
            }
        }
        catch
        {
        }
    }
}
