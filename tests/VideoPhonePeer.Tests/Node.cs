using System.Net;
using System.Net.Sockets;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

/// <summary>
/// One peer, put together as the program puts it together, in a folder and on a port of its
/// own: discovery off, no rendezvous unless a test gives one, calls on loopback.
/// </summary>
sealed class Node : IDisposable
{
    /// <summary>
    /// Both directions copy the bytes unsealed, and ToArray returns a new array so callers never
    /// share one.
    /// </summary>
    sealed class PlainProtector : IKeyProtector
    {
        public byte[] Protect(byte[] secret) => secret.ToArray();
        public byte[] Unprotect(byte[] sealedBytes) => sealedBytes.ToArray();
    }

    /// <summary>
    /// Each node gets its own temporary folder, removed again in Dispose.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("vpp-").FullName;
    public readonly TestMainThread Main = new();
    public readonly TestDevices Devices = new();
    public readonly AppPaths Paths;
    public readonly SettingsStore Store;
    public readonly Identity Identity;
    public readonly SealingKeyStore Sealing;
    public readonly GroupRegistry Groups;
    public readonly PeerService Peers;
    public readonly CallService Calls;
    public readonly Postbox Messages;
    public readonly GroupFinder Finder;
    public readonly GroupJoiner Joiner;

    public Node(string name, string rendezvousUrl = "", Action<AppSettings>? configure = null)
    {
        Paths = new AppPaths(Folder);
        Store = new SettingsStore(Paths);
        Store.Load();
        Store.Current.DisplayName = name;
        // A free port per node keeps nodes in the same run from answering on each other's port.
        Store.Current.CallPort = FreePort();
        Store.Current.RendezvousUrl = rendezvousUrl;
        // Runs after the defaults above and before Save, so a test can override any of them.
        configure?.Invoke(Store.Current);
        Store.Save();

        var protector = new PlainProtector();
        Identity = Identity.LoadOrCreate(Paths, protector);
        Sealing = SealingKeyStore.LoadOrCreate(Paths, protector);
        Groups = new GroupRegistry(Identity, Store, Paths) { SealingKey = Sealing.PublicKeyText };
        Groups.Load();
        Peers = new PeerService(Store, Groups, Identity, Main);
        // Links open straight on loopback, and devices stay off so no real hardware is touched.
        Calls = new CallService(Peers, Groups, Identity, Store, Main, Devices)
        {
            Gather = (id, call, _) => Task.FromResult(CallLink.OpenAt(id, call, IPAddress.Loopback)),
            UseDevices = false,
        };
        Messages = new Postbox(Store, Peers, Identity, Sealing, Groups, Paths, Main, Devices);
        // Set before Peers.Start below, so messages that arrive once it listens go to the postbox.
        Peers.MessageArrived = Messages.Accept;
        Finder = new GroupFinder(Store, Identity, Groups, Peers, Main);
        Joiner = new GroupJoiner(Store, Peers, Finder, Groups);
        Main.Invoke(() => Peers.Start(discover: false));
    }

    public string Name => Store.Current.DisplayName;
    public int Port => Store.Current.CallPort;
    public string Address => $"127.0.0.1:{Port}";

    /// <summary>
    /// Services are only used through Main, so every call runs on this node's own thread.
    /// </summary>
    public T On<T>(Func<T> work) => Main.Invoke(work);
    public void On(Action work) => Main.Invoke(work);
    public Task OnAsync(Func<Task> work) => Main.RunAsync(work);
    /// <summary>
    /// InvokeAsync gives the task of the work itself; Unwrap waits for the Task&lt;T&gt; the work
    /// returns.
    /// </summary>
    public Task<T> OnAsync<T>(Func<Task<T>> work) => Main.InvokeAsync(work).Unwrap();

    /// <summary>This peer as another one has it listed.</summary>
    public PeerInfo SeenBy(Node other) => other.On(() => other.Peers.Peers.First(p => p.PeerId == Identity.PeerId));

    public GroupProfile Group(string groupId) => On(() => Groups.FindById(groupId)!);

    /// <summary>
    /// The OS picks a free port for port 0; it is released again at once, so it is free only until
    /// something else takes it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits for something that arrives over the network, checking on the given peer's thread.</summary>
    public static async Task Eventually(Node on, Func<bool> condition, string what, int seconds = 20)
    {
        // Polls every 50 ms on the node's thread; after the limit it fails with the first 30 log
        // entries.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!on.On(condition))
        {
            if (DateTime.UtcNow > until)
                Assert.Fail("Never happened: " + what + "\n" + string.Join("\n", Log.Entries.Take(30)));
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        // Shutdown errors are swallowed so Main, the sealing key and the folder are still
        // disposed; services stop before Main goes.
        try { On(() => { Calls.Dispose(); Messages.Dispose(); Peers.Stop(); }); } catch (Exception) { }
        Main.Dispose();
        Sealing.Dispose();
        // A file still held open leaves the folder behind rather than failing the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Groups put together through the program's own joining, for the tests that need members.</summary>
static class Family
{
    /// <summary>The owner creates a group with a fresh code and returns its id.</summary>
    public static string Create(Node owner, string name = "Home")
        => owner.On(() => owner.Groups.Create(name, InviteCode.Generate(), owner.Name).GroupId);

    /// <summary>
    /// The joiner asks the owner with the group's code, the owner lets them in and says so,
    /// and both ends end up with each other's card.
    /// </summary>
    public static async Task Join(Node owner, Node joiner, string groupId)
    {
        var code = owner.Group(groupId).Code;
        // The owner's address is given directly with typed codes only; progress reports are
        // ignored.
        var outcome = await joiner.OnAsync(() => joiner.Joiner.JoinAsync(code, [("127.0.0.1", owner.Port)], typedOnly: true, _ => { }));
        Assert.True(outcome.Ok, outcome.Message);
        await LetIn(owner, joiner, groupId);
    }

    /// <summary>One finds the other by address, as a search of the network would.</summary>
    public static async Task Meet(Node one, Node other)
        => Assert.Equal($"Found {other.Name}.", await one.OnAsync(() => one.Peers.AddManualPeerAsync(other.Address)));

    public static async Task LetIn(Node owner, Node joiner, string groupId)
    {
        var id = joiner.Identity.PeerId;
        await Node.Eventually(owner, () => owner.Groups.FindById(groupId)?.Find(id)?.IsPending == true, "the request reaches the owner");
        owner.On(() =>
        {
            var group = owner.Groups.FindById(groupId)!;
            Assert.True(owner.Groups.Approve(group, group.Find(id)!, owner.Name));
            // Announcing after approval is what tells the joiner it is in.
            owner.Peers.AnnounceToGroup(group);
        });
        await Node.Eventually(joiner, () => joiner.Groups.IsApprovedPeer(groupId, id), "the joiner learns it is in");
        await Node.Eventually(owner, () => owner.Groups.SealingKeyFor(groupId, id).Length > 0, "the owner has the joiner's card");
        await Node.Eventually(joiner, () => joiner.Groups.SealingKeyFor(groupId, owner.Identity.PeerId).Length > 0, "the joiner has the owner's card");
    }
}
