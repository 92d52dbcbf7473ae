using System.Collections.ObjectModel;
using System.Text.Json;

namespace VideoPhonePeer.Services;

/// <summary>
/// What has been said in each group: lines typed into a call and texts sent or received
/// outside one. Kept on this machine (AppPaths.ChatFile); the group in view is what is shown.
/// </summary>
public sealed class Chat
{
    public sealed class Line
    {
        public string GroupId { get; set; } = "";
        public string Who { get; set; } = "";
        public string Text { get; set; } = "";
        public bool Outgoing { get; set; }
        public DateTimeOffset SaidUtc { get; set; } = DateTimeOffset.UtcNow;

        public override string ToString() => Who + ": " + Text;
    }

    private readonly AppPaths _paths;
    private readonly List<Line> _lines = new();
    private string _groupId = "";

    public Chat(AppPaths paths)
    {
        _paths = paths;
        try
        {
            if (File.Exists(paths.ChatFile))
                _lines.AddRange(JsonSerializer.Deserialize<List<Line>>(File.ReadAllText(paths.ChatFile), AppPaths.Json) ?? new());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not read the chat: {ex.Message}");
        }
    }

    /// <summary>The lines of the group in view, oldest first.</summary>
    public ObservableCollection<Line> Shown { get; } = new();

    /// <summary>Puts the lines of this group in view, none for "".</summary>
    public void Show(string groupId)
    {
        if (groupId == _groupId) return;
        _groupId = groupId;
        Shown.Clear();
        foreach (var line in _lines.Where(l => l.GroupId == groupId)) Shown.Add(line);
    }

    public void Add(string groupId, string who, string text, bool outgoing)
    {
        var line = new Line { GroupId = groupId, Who = who, Text = text, Outgoing = outgoing };
        _lines.Add(line);
        if (groupId == _groupId) Shown.Add(line);
        Save();
    }

    /// <summary>Forgets what was said in this group, on this machine only.</summary>
    public void Clear(string groupId)
    {
        _lines.RemoveAll(l => l.GroupId == groupId);
        if (groupId == _groupId) Shown.Clear();
        Save();
    }

    private void Save()
    {
        try
        {
            _paths.WriteAtomic(_paths.ChatFile, JsonSerializer.Serialize(_lines, AppPaths.Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not save the chat: {ex.Message}");
        }
    }
}
