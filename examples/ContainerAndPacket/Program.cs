// Dallevo.Core in brief: an encrypted container archive, then one packet over a Connection to a
// SocketListener on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dallevo.Core.Container;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.Listeners;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

// The code-pages provider makes Windows-1252 available through Encoding.GetEncoding, which
// Packet's WriteAscii and ReadAscii need; .NET does not have that code page built in.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var archivePath = Path.Combine(Path.GetTempPath(), "example.vep");
byte[] key = Encoding.ASCII.GetBytes("example archive key");
var archive = new Container();
archive.InitializeContainer(archivePath, "EXAMPLE", key, "example password");
archive.AddFile("notes/hello.txt", Encoding.UTF8.GetBytes("Hello from inside the archive."), isEncrypted: true);
archive.CloseContainer();

// The archive is reopened with the same name, key and password it was created with, so the
// encrypted entry can be read back.
archive = new Container();
archive.OpenContainer(archivePath, "EXAMPLE", key, "example password");
Console.WriteLine($"Archive file: {Encoding.UTF8.GetString(archive.ReadFile("notes/hello.txt"))}");
archive.CloseContainer();
File.Delete(archivePath);

// Port 0 lets the OS pick a free loopback port. The probe is stopped at once so that
// SocketListener can bind the same endpoint.
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var endPoint = (IPEndPoint)probe.LocalEndpoint;
probe.Stop();

// The first 0x7001 packet is handed from the accept callback to this flow. TrySetResult leaves any
// later result unset.
var arrived = new TaskCompletionSource<Packet>();
var listener = new SocketListener(maxConcurrentAccepts: 1);
listener._incoming = async socket =>
{
    var server = new Connection();
    await server.Connect(socket);
    await foreach (var packet in server.Received.ReadAllAsync())
        if (packet.Opcode == 0x7001) { arrived.TrySetResult(packet); break; }
    await server.Disconnect();
};
listener.Start(endPoint);

var client = new Connection();
await client.Connect(endPoint, null, true);
var greeting = new Packet(0x7001, encrypted: true);
greeting.WriteAscii("Hello, listener");
greeting.WriteUInt32(42);
await client.SendAsync(greeting);

// The wait ends with a TimeoutException after ten seconds if no packet arrives. The received
// packet comes locked, so it can be read in the order it was written: text, then the 32-bit value.
var received = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
Console.WriteLine($"Packet 0x{received.Opcode:X4} arrived: \"{received.ReadAscii()}\", {received.ReadUInt32()}");
await client.Disconnect();
await listener.StopAsync();
