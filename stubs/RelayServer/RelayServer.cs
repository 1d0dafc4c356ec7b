// 远程桌面中继服务器的替身（stand-in）：不是真正的中继服务器，只在本机 localhost 上
// 实现 RelayClient 用到的信令（WebSocket）与数据隧道（TCP），供运行与测试使用。
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesktop.Stubs;

public class RelayServer
{
    private const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private readonly HttpListener _http = new();
    private readonly TcpListener _data;
    private readonly int _dataPort;
    private readonly Dictionary<string, WebSocket> _clients = new();   // 在线 ID → 信令连接
    private readonly Dictionary<string, TcpClient?> _sessions = new(); // 会话 → 先到的一端（未到为 null）

    public RelayServer(int sigPort, int dataPort)
    {
        _http.Prefixes.Add($"http://localhost:{sigPort}/");
        _data = new TcpListener(IPAddress.Loopback, dataPort);
        _dataPort = dataPort;
    }

    public static void Main(string[] args)
    {
        int sigPort = args.Length > 0 ? int.Parse(args[0]) : 9000, dataPort = args.Length > 1 ? int.Parse(args[1]) : 9001;
        new RelayServer(sigPort, dataPort).Start();
        Console.WriteLine($"中继替身已启动：信令 ws://localhost:{sigPort}/，数据端口 {dataPort}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _http.Start();
        _data.Start();
        _ = AcceptLoopAsync(_http.GetContextAsync, ServeSignalAsync);
        _ = AcceptLoopAsync(_data.AcceptTcpClientAsync, ServeTunnelAsync);
    }

    public void Stop()
    {
        _http.Stop();
        _data.Stop();
    }

    // 逐个接受连接并各自处理，监听停止时结束
    private static async Task AcceptLoopAsync<T>(Func<Task<T>> accept, Func<T, Task> serve)
    {
        while (true)
        {
            T conn;
            try { conn = await accept(); } catch { return; }
            _ = serve(conn);
        }
    }

    private async Task ServeSignalAsync(HttpListenerContext ctx)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        string? id = null;
        var buf = new byte[65536];
        try
        {
            while (true)
            {
                var result = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var msg = JsonSerializer.Deserialize<SignalMessage>(Encoding.UTF8.GetString(buf, 0, result.Count))!;
                if (msg.Type == "register")
                {
                    lock (_clients)
                    {
                        id = msg.From;
                        while (id == null || !_clients.TryAdd(id, ws)) id = RandomNumberGenerator.GetString(IdChars, 8);
                    }
                    Send(ws, new SignalMessage { Type = "registered", Payload = id });
                    continue;
                }
                var sessionId = RandomNumberGenerator.GetString(IdChars, 12);
                var reply = msg.Type switch
                {
                    "connect_request" or "connect_deny" => new SignalMessage { Type = msg.Type, From = id },
                    "connect_accept" => new SignalMessage { Type = "relay_info", Payload = JsonSerializer.Serialize(new RelayInfo { SessionId = sessionId, RelayPort = _dataPort }) },
                    "disconnect" => new SignalMessage { Type = "peer_disconnected" },
                    _ => null // heartbeat 等：不回应
                };
                if (reply == null) continue;
                WebSocket? peer;
                lock (_clients) _clients.TryGetValue(msg.To ?? "", out peer);
                if (peer == null) { Send(ws, new SignalMessage { Type = "error", Payload = $"对方 {msg.To} 不在线" }); continue; }
                if (msg.Type == "connect_accept")
                {
                    lock (_sessions) _sessions[sessionId] = null;
                    Send(ws, reply);
                }
                Send(peer, reply);
            }
        }
        catch { }
        finally
        {
            lock (_clients) if (id != null) _clients.Remove(id);
            ws.Dispose();
        }
    }

    // 同一连接可能被多个客户端的处理同时写入，逐条加锁发送
    private static void Send(WebSocket ws, SignalMessage msg)
    {
        lock (ws) ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
    }

    // 握手 13 字节：12 位会话 ID + 角色；未知会话回 0x00，两端到齐后都回 0xFF 并双向转发
    private async Task ServeTunnelAsync(TcpClient tcp)
    {
        var stream = tcp.GetStream();
        var handshake = new byte[13];
        await stream.ReadExactlyAsync(handshake);
        var sessionId = Encoding.ASCII.GetString(handshake, 0, 12);
        TcpClient? first;
        bool known;
        lock (_sessions)
        {
            known = _sessions.TryGetValue(sessionId, out first);
            if (known && first == null) _sessions[sessionId] = tcp;
            else _sessions.Remove(sessionId);
        }
        if (!known) { await stream.WriteAsync(new byte[] { 0x00 }); tcp.Close(); return; }
        if (first == null) return; // 先到的一端等待另一端
        var other = first.GetStream();
        await other.WriteAsync(new byte[] { 0xFF });
        await stream.WriteAsync(new byte[] { 0xFF });
        await Task.WhenAny(stream.CopyToAsync(other), other.CopyToAsync(stream));
        first.Close();
        tcp.Close();
    }
}
