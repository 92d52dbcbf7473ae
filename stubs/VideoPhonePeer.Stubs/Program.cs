// The stand-ins (stubs/) as one program: the rendezvous server, a STUN server, a router and the update address,
// each on 127.0.0.1, until Ctrl+C. See the README.
//   dotnet run --project stubs/VideoPhonePeer.Stubs -- [rendezvous port] [stun port] [router search port] [router web port] [update port]
using VideoPhonePeer.Stubs;

int Port(int at, int otherwise) => args.Length > at && int.TryParse(args[at], out var port) ? port : otherwise;

await using var rendezvous = await RendezvousServer.StartAsync(Port(0, 8480));
using var stun = new StunServer(Port(1, 3478));
await using var router = await Router.StartAsync(Port(2, 1900), Port(3, 8481));
await using var updates = await UpdateServer.StartAsync(Port(4, 8482));

Console.WriteLine($"Rendezvous (the RendezvousUrl setting): {rendezvous.Url}");
Console.WriteLine($"STUN: 127.0.0.1:{stun.Port}");
Console.WriteLine($"Router search: {router.SearchEndpoint}");
Console.WriteLine($"Updates (newest {updates.Newest}): {updates.Url}");
Console.WriteLine("Ctrl+C stops them.");

var stopping = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping.TrySetResult(); };
await stopping.Task;
