/*
 * Runs xUnit tests of RelayClient against a RelayServer started in the same process on two
 * loopback ports picked fresh for each test instance. Each test registers clients, drives one
 * signalling path (request, accept, deny, error or disconnect) and awaits the client events that
 * path should raise, allowing five seconds per event. Every client made through Register is kept
 * so Dispose can dispose it before the server stops. Handlers are always attached before the call
 * that triggers them, so an event raised at once is not missed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RemoteDesktop.Stubs;
using Xunit;

namespace RemoteDesktop.Tests;

// 每个测试在本机空闲端口上启动中继替身，用真实的 RelayClient 连接它
public class RelayClientTests : IDisposable
{
    private readonly int _sigPort = FreePort(), _dataPort = FreePort();
    private readonly RelayServer _server;
    private readonly List<RelayClient> _clients = new();

    public RelayClientTests()
    {
        _server = new RelayServer(_sigPort, _dataPort);
        _server.Start();
    }

    public void Dispose()
    {
        _clients.ForEach(c => c.Dispose());
        _server.Stop();
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port; the listener is stopped so
    /// RelayServer can bind that number itself.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // 订阅一次事件，几秒内未触发则超时
    private static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // whatever raises the event.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores a second raising of the event instead of throwing.
        subscribe(v => tcs.TrySetResult(v));
        // After five seconds the task faults with TimeoutException, failing the test.
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private async Task<RelayClient> Register(string? preferredId)
    {
        var client = new RelayClient("localhost", _sigPort, _dataPort);
        // Listed before connecting, so a client whose registration times out is still disposed.
        _clients.Add(client);
        var registered = Next<string>(h => client.OnRegistered += h);
        await client.ConnectAsync(preferredId);
        await registered;
        return client;
    }

    // 注册 ALICE 与 BOB，ALICE 请求连接 BOB，BOB 应看到请求方 ALICE
    private async Task<(RelayClient, RelayClient)> Ask()
    {
        var alice = await Register("ALICE");
        var bob = await Register("BOB");
        var request = Next<string>(h => bob.OnIncomingRequest += h);
        await alice.RequestConnectAsync("BOB");
        // The server forwards connect_request with From set to the asker's registered ID.
        Assert.Equal("ALICE", await request);
        return (alice, bob);
    }

    [Fact]
    public async Task Register_GivesPreferredIdWhenFree_ElseMakesOne()
    {
        Assert.Equal("ALICE", (await Register("ALICE")).MyId);
        // ALICE is already taken, so the server draws eight random characters from IdChars
        // instead; null below takes the same path.
        Assert.Matches("^[A-Z0-9]{8}$", (await Register("ALICE")).MyId);
        Assert.Matches("^[A-Z0-9]{8}$", (await Register(null)).MyId);
    }

    [Fact]
    public async Task AskAndAccept_OpenTunnelCarryingBytesBothWays()
    {
        var (alice, bob) = await Ask();
        var aliceSession = Next<string>(h => alice.OnConnectionAccepted += (s, _) => h(s));
        var bobSession = Next<string>(h => bob.OnConnectionAccepted += (s, _) => h(s));
        // The server answers connect_accept with relay_info to both sides, carrying one session
        // ID.
        await bob.AcceptAsync("ALICE");
        var sessionId = await aliceSession;
        Assert.Equal(sessionId, await bobSession);

        // Alice's call is left pending because the server replies to the first end of a session
        // only when the second arrives.
        var aliceTunnel = alice.ConnectTunnelAsync(sessionId, 'C');
        using var b = await bob.ConnectTunnelAsync(sessionId, 'S');
        using var a = await aliceTunnel;
        var buf = new byte[3];
        // Once both ends are paired, the server copies bytes in each direction.
        await a.WriteAsync(new byte[] { 1, 2, 3 });
        await b.ReadExactlyAsync(buf);
        Assert.Equal(new byte[] { 1, 2, 3 }, buf);
        await b.WriteAsync(new byte[] { 4, 5, 6 });
        await a.ReadExactlyAsync(buf);
        Assert.Equal(new byte[] { 4, 5, 6 }, buf);
    }

    [Fact]
    public async Task Deny_TellsAskerWithClientDefaultText()
    {
        var (alice, bob) = await Ask();
        var denied = Next<string>(h => alice.OnConnectionDenied += h);
        await bob.DenyAsync("ALICE");
        // connect_deny is forwarded with no payload, so this text must come from the client.
        Assert.Equal("对方拒绝了连接", await denied);
    }

    [Fact]
    public async Task Errors_OfflineTargetIsDenied_UnknownSessionThrows()
    {
        var alice = await Register("ALICE");
        var denied = Next<string>(h => alice.OnConnectionDenied += h);
        await alice.RequestConnectAsync("NOSUCH");
        Assert.Contains("NOSUCH", await denied);
        // The 12-character ID fits the handshake but matches no session, so the server writes 0x00
        // and closes; ThrowsAsync<Exception> requires exactly that type.
        await Assert.ThrowsAsync<Exception>(() => alice.ConnectTunnelAsync("NOSUCHSESSIO", 'C'));
    }

    [Fact]
    public async Task Disconnect_ReachesPeer_AndClosesOwnSocket()
    {
        var (alice, bob) = await Ask();
        var peerGone = Next<bool>(h => bob.OnPeerDisconnected += () => h(true));
        var ownClosed = Next<string>(h => alice.OnRelayDisconnected += h);
        // The server turns disconnect into peer_disconnected for BOB.
        await alice.DisconnectAsync("BOB");
        Assert.True(await peerGone);
        await ownClosed;
    }
}
