using System.Collections.ObjectModel;

namespace VideoPhonePeer.Services;

/// <summary>
/// What the program has been doing, in sentences a person can read. Every part writes
/// here; the activity list on the call screen shows the recent lines.
/// </summary>
public static class Log
{
    // Enough to scroll back through a call, not so many that a week of running grows without end.
    private const int Keep = 200;

    /// <summary>
    /// The recent lines, newest first, so the top of the activity list is always the latest.
    /// Written from any thread under a lock on the collection itself, which is the lock the
    /// window synchronises its view of it on.
    /// </summary>
    public static ObservableCollection<string> Entries { get; } = new();

    public static void Info(string text) => Add(text);

    public static void Warn(string text) => Add("(!) " + text);

    private static void Add(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss}  {text}";
        lock (Entries)
        {
            Entries.Insert(0, line);
            while (Entries.Count > Keep) Entries.RemoveAt(Entries.Count - 1);
        }
    }
}
