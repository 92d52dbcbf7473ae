using VideoPhonePeer.Services;
using VideoPhonePeer.Stubs;

namespace VideoPhonePeer.Tests;

public class ChatAndUpdateTests
{
    [Fact]
    public void Chat_keeps_lines_per_group_shows_the_group_in_view_and_clears_one_group()
    {
        var folder = Directory.CreateTempSubdirectory("vpp-chat-").FullName;
        var paths = new AppPaths(folder);
        var chat = new Chat(paths);
        // Only the group in view is shown, so the "work" line added next must not appear.
        chat.Show("home");
        chat.Add("home", "Ann", "Dinner at six", outgoing: false);
        chat.Add("work", "You", "Running late", outgoing: true);
        Assert.Equal(["Ann: Dinner at six"], chat.Shown.Select(l => l.ToString()));

        // A second Chat on the same folder sees the first one's lines, so lines outlast the object
        // that added them.
        var reopened = new Chat(paths);
        reopened.Show("work");
        Assert.Equal(["You: Running late"], reopened.Shown.Select(l => l.ToString()));

        // Clearing one group must leave the other group's lines.
        reopened.Clear("work");
        Assert.Empty(reopened.Shown);
        reopened.Show("home");
        Assert.Single(reopened.Shown);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task The_update_check_tells_a_newer_version_from_this_one_and_says_when_it_cannot_tell()
    {
        var folder = Directory.CreateTempSubdirectory("vpp-update-").FullName;
        var settings = new SettingsStore(new AppPaths(folder));
        settings.Load();
        await using var server = await UpdateServer.StartAsync();
        var check = new UpdateCheck(settings, server.Url);
        var running = Version.Parse(UpdateCheck.Running);

        // One build above the running version, e.g. running 1.2.3 gives 1.2.4.
        server.Newest = new Version(running.Major, running.Minor, running.Build + 1).ToString();
        await check.CheckAsync(interactive: false);
        Assert.Equal(UpdateCheck.Status.Available, check.State);
        Assert.Equal(server.Newest, check.Newest);

        // The same version as the running one must count as latest, not as an update.
        server.Newest = UpdateCheck.Running;
        await check.CheckAsync(interactive: false);
        Assert.Equal(UpdateCheck.Status.Latest, check.State);

        // No server is started on this port, so the check cannot reach anything there.
        var unreachable = new UpdateCheck(settings, $"http://127.0.0.1:{Node.FreePort()}/updates/latest.json");
        await unreachable.CheckAsync(interactive: true);
        Assert.Equal(UpdateCheck.Status.Unknown, unreachable.State);
        // A failed check must leave a reason, not just the Unknown state.
        Assert.NotEmpty(unreachable.Problem);
        Directory.Delete(folder, recursive: true);
    }
}
