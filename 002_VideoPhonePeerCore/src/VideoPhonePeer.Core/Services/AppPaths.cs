using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Every file the application owns, asked for in one place so the files can be
/// found, moved or deleted without spreading literal paths through the code.
/// </summary>
public sealed class AppPaths
{
    public static AppPaths Real { get; } = new AppPaths(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VideoPhonePeer"));

    /// <summary>
    /// The root is only stored here. Nothing is created on disk until EnsureFolder or
    /// EnsureMessagesFolder runs.
    /// </summary>
    public AppPaths(string root) => DataFolder = root;

    public string DataFolder { get; }

    // Files
    public string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public string GroupFile => Path.Combine(DataFolder, "groups.json");
    public string IdentityFile => Path.Combine(DataFolder, "identity.key");
    public string SealingFile => Path.Combine(DataFolder, "sealing.key");
    public string MessagesFile => Path.Combine(DataFolder, "messages.json");
    public string ChatFile => Path.Combine(DataFolder, "chat.json");
    public string MessagesFolder => Path.Combine(DataFolder, "messages");

    /// <summary>
    /// The payload file for one message. The identifier is validated before it
    /// is joined, because an identifier off the network is a relative path and
    /// nothing else stands between it and the rest of the disk.
    /// </summary>
    public string PayloadFor(string messageId)
    {
        if (!Message.IsWellFormedId(messageId))
            throw new IOException("That is not a message id.");
        return Path.Combine(MessagesFolder, messageId + ".vpm");
    }

    public void EnsureFolder() => Directory.CreateDirectory(DataFolder);
    public void EnsureMessagesFolder() => Directory.CreateDirectory(MessagesFolder);

    public void WriteAtomic(string path, string contents)
    {
        // File.WriteAllText does not create folders, so the data folder must exist before the
        // temporary file is written.
        EnsureFolder();
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, contents);
        // The text goes to a side file first, which is then moved over the target, so a reader
        // never sees a half-written file. If the write fails, the old file stays in place.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Options for reading and writing the application's JSON files.</summary>
    public static JsonSerializerOptions Json => WireJson.Options;
}
