using System.IO;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Where everything lives on disk, and how files are written.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string root)
    {
        DataFolder = root;
    }

    public static AppPaths Real { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoPhonePeer"));

    public string DataFolder { get; }

    public string SettingsFile => Path.Combine(DataFolder, "settings.json");

    public string GroupFile => Path.Combine(DataFolder, "groups.json");

    public string IdentityFile => Path.Combine(DataFolder, "identity.key");

    public string SealingFile => Path.Combine(DataFolder, "sealing.key");

    public string MessagesFile => Path.Combine(DataFolder, "messages.json");

    public string MessagesFolder => Path.Combine(DataFolder, "messages");

    public static JsonSerializerOptions Json => WireJson.Options;

    /// <summary>
    /// Where a message's payload lives. The id is refused before it is
    /// joined onto the folder unless it is a well-formed message id, so a
    /// name like <i>..\..\elsewhere</i> cannot reach outside the folder.
    /// </summary>
    public string PayloadFor(string messageId)
    {
        if (!Message.IsWellFormedId(messageId))
        {
            throw new IOException("That is not a message id.");
        }

        return Path.Combine(MessagesFolder, messageId + ".vpm");
    }

    public void EnsureFolder()
    {
        Directory.CreateDirectory(DataFolder);
    }

    public void EnsureMessagesFolder()
    {
        Directory.CreateDirectory(MessagesFolder);
    }

    /// <summary>
    /// Replaces the whole file in one step, so a reader sees either the old contents or the new
    /// ones, never a half-written file.
    /// </summary>
    public void WriteAtomic(string path, string contents)
    {
        // File.WriteAllText does not create a missing folder.
        EnsureFolder();

        // The temporary file sits beside the target, so the move stays on one volume. A .tmp left
        // by a failed write is overwritten on the next one.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, contents);
        File.Move(temporary, path, overwrite: true);
    }
}
