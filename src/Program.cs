/*
 * A console client that registers with a signaling server over a WebSocket, exchanges connection
 * requests with another client, and then sends lines of text through a TCP relay tunnel. Main
 * reads host, ports and an optional id from the command line and subscribes console printers to
 * RelayClient's events. It then calls ConnectAsync, which registers and starts the receive and
 * heartbeat loops, and turns stdin commands into signals. When the server answers with relay_info,
 * the accepted handler opens the tunnel using the role chosen by the last connect or accept
 * command. The variables peer, role and tunnel are shared between the command loop and that
 * handler.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.Threading;

namespace RemoteDesktop;

// ── 信令消息格式 ──────────────────────────────────────────────────────────────
// client → server
//   { "type": "register",       "from": "!@#$%^",          }   可选preferred
//   { "type": "connect_request","from": "!@#$%^","to":"TPKB4G2W" }
//   { "type": "connect_accept", "from": "TPKB4G2W","to":"!@#$%^" }
//   { "type": "connect_deny",   "from": "TPKB4G2W","to":"!@#$%^" }
//   { "type": "disconnect",     "from": "!@#$%^","to":"TPKB4G2W" }
//   { "type": "heartbeat" }

// server → client
//   { "type": "registered",     "payload": "TPKB4G2W" }
//   { "type": "connect_request","from": "!@#$%^"      }   ← 通知被控方
//   { "type": "relay_info",     "payload": "{sessionId,relayPort}" } ← 告诉双方
//   { "type": "connect_deny",   "from": "TPKB4G2W"    }
//   { "type": "peer_disconnected"                       }
//   { "type": "error",          "payload": "..."        }

public class SignalMessage
{
    /// <summary>
    /// Each message type fills only some of these fields. Unset ones are still written as null,
    /// because the shared serializer options do not ignore nulls.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("from")]
    public string? From { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("to")]
    public string? To { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("payload")]
    public string? Payload { get; set; }
}

/// <summary>
/// Parsed a second time from the string Payload of a relay_info message, so the server sends it as
/// JSON nested inside a string.
/// </summary>
public class RelayInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("sessionId")]
    public string SessionId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("relayPort")]
    public int RelayPort { get; set; }
}

// ── 信令客户端（WebSocket）────────────────────────────────────────────────────
public class RelayClient : IDisposable
{
    private readonly string _host;
    private readonly int _sigPort;
    private readonly int _dataPort;
    /// <summary>
    /// Replaced with a fresh socket on every ConnectAsync.
    /// </summary>
    private System.Net.WebSockets.ClientWebSocket? _ws;
    /// <summary>
    /// Both loops check this flag. It is set only after the socket opens and cleared by
    /// DisconnectAsync.
    /// </summary>
    private bool _running;

    // 事件
    public event Action<string>? OnRegistered;
    /// <summary>
    /// All events are raised on the receive loop, not on the caller's context. An exception thrown
    /// by a handler is swallowed by that loop's catch.
    /// </summary>
    public event Action<string>? OnIncomingRequest;   // from
    public event Action<string, int>? OnConnectionAccepted; // sessionId, relayPort
    public event Action<string>? OnConnectionDenied;
    public event Action? OnPeerDisconnected;
    public event Action<string>? OnRelayDisconnected; // 与服务器失去连接

    public string? MyId { get; private set; }
    /// <summary>
    /// Cancels the receive loop and the heartbeat delay, and is swapped for a new source on each
    /// ConnectAsync.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1); // 心跳与用户调用可能同时发送，同一时刻只发一条

    public RelayClient(string host, int sigPort = 9000, int dataPort = 9001)
    {
        _host = host;
        _sigPort = sigPort;
        _dataPort = dataPort;
    }

    /// <summary>连接到信令服务器，可选指定ID</summary>
    public async Task ConnectAsync(string? preferredId = null)
    {
        Dispose(); // 重连时先结束上一次的循环并释放旧连接与取消源
        _cts.Dispose();
        _ws = new System.Net.WebSockets.ClientWebSocket();
        _cts = new CancellationTokenSource();
        var uri = new Uri($"ws://{_host}:{_sigPort}/");
        await _ws.ConnectAsync(uri, _cts.Token);
        _running = true;
        // 注册
        await SendAsync(new SignalMessage { Type = "register", From = preferredId });
        // Both loops are fire-and-forget and catch their own exceptions, so nothing here awaits
        // them.
        _ = ReceiveLoopAsync();
        _ = HeartbeatLoopAsync();
    }

    /// <summary>主动发起连接请求</summary>
    public async Task RequestConnectAsync(string targetId)
        => await SendAsync(new SignalMessage { Type = "connect_request", From = MyId, To = targetId });

    /// <summary>被控方接受</summary>
    public async Task AcceptAsync(string requesterId)
        => await SendAsync(new SignalMessage { Type = "connect_accept", From = MyId, To = requesterId });

    /// <summary>被控方拒绝</summary>
    public async Task DenyAsync(string requesterId)
        => await SendAsync(new SignalMessage { Type = "connect_deny", From = MyId, To = requesterId });

    /// <summary>建立数据隧道，成功返回 Stream；失败抛异常（带重试）</summary>
    public async Task<Stream> ConnectTunnelAsync(string sessionId, char role)
    {
        // Writes a 13-byte handshake: the session id space-padded or cut to 12 ASCII bytes, then
        // the role byte. For "abc" with role 'C' that is "abc", nine spaces and 'C'. A single
        // reply byte of 0xFF means the tunnel is ready.
        Exception? lastEx = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            TcpClient? tcp = null;
            try
            {
                tcp = new TcpClient { NoDelay = true };
                await tcp.ConnectAsync(_host, _dataPort);
                var stream = tcp.GetStream();
                var handshake = new byte[13];
                var sidBytes = System.Text.Encoding.ASCII.GetBytes(sessionId.PadRight(12)[..12]);
                Array.Copy(sidBytes, handshake, sidBytes.Length);
                handshake[12] = (byte)role;
                await stream.WriteAsync(handshake, 0, handshake.Length);
                await stream.FlushAsync();
                var ready = new byte[1];
                await ReadExactAsync(stream, ready, ready.Length);
                if (ready[0] == 0xFF) return stream;
                // Thrown inside the try, so a bad reply byte is retried like a network failure.
                throw new Exception($"服务器返回错误信号 0x{ready[0]:X2}（session 不存在或超时）");
            }
            catch (Exception ex)
            {
                lastEx = ex;
                tcp?.Close();
                // Waits 500 ms after the first failure and 1000 ms after the second, with no wait
                // after the third.
                if (attempt < 3) await Task.Delay(500 * attempt);
            }
        }
        throw new Exception("隧道建立失败（重试3次）: " + lastEx?.Message);
    }

    public async Task DisconnectAsync(string? peerId = null)
    {
        // Cleared before sending so the heartbeat loop stops. The disconnect signal must still go
        // out before cancelling, while the socket is open.
        _running = false;
        if (peerId != null)
        {
            try { await SendAsync(new SignalMessage { Type = "disconnect", From = MyId, To = peerId }); }
            catch { }
        }
        _cts.Cancel();
        try { if (_ws?.State == System.Net.WebSockets.WebSocketState.Open) await _ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
    }

    /// <summary>
    /// A 64 KiB buffer collects frames until EndOfMessage or until the buffer is full, then decodes
    /// the bytes as UTF-8 JSON.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        var buf = new byte[65536];
        while (_running && _ws!.State == System.Net.WebSockets.WebSocketState.Open)
        {
            try
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token);
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) { break; }
                var count = result.Count;
                while (!result.EndOfMessage && count < buf.Length)
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buf, count, buf.Length - count), _cts.Token);
                    count += result.Count;
                }
                var json = System.Text.Encoding.UTF8.GetString(buf, 0, count);
                try
                {
                    var msg = JsonSerializer.Deserialize<SignalMessage>(json, _jsonOptions);
                    HandleSignal(msg);
                }
                catch { } // 单条消息有误或事件处理出错：跳过这条，继续接收
            }
            catch (OperationCanceledException) { break; }
            catch { break; }
        }
        // Raised however the loop ends, including after a local DisconnectAsync.
        OnRelayDisconnected?.Invoke("与中继服务器连接断开");
    }

    /// <summary>
    /// A null message or an unknown type falls through without effect.
    /// </summary>
    private void HandleSignal(SignalMessage? msg)
    {
        switch (msg?.Type)
        {
            case "registered":
                MyId = msg.Payload;
                OnRegistered?.Invoke(MyId!);
                break;
            case "connect_request":
                OnIncomingRequest?.Invoke(msg.From!);
                break;
            case "relay_info":
                var ri = JsonSerializer.Deserialize<RelayInfo>(msg.Payload!, _jsonOptions)!;
                OnConnectionAccepted?.Invoke(ri.SessionId, ri.RelayPort);
                break;
            case "connect_deny":
                // The deny reason comes from Payload, with a default text when it is absent.
                OnConnectionDenied?.Invoke(msg.Payload ?? "对方拒绝了连接");
                break;
            case "peer_disconnected":
                OnPeerDisconnected?.Invoke();
                break;
            case "error":
                // Server errors reuse the denied event.
                OnConnectionDenied?.Invoke(msg.Payload!);
                break;
        }
    }

    /// <summary>
    /// Sends a heartbeat every 20 s. Cancelling _cts makes Task.Delay throw, which ends the loop.
    /// </summary>
    private async Task HeartbeatLoopAsync()
    {
        while (_running && _ws!.State == System.Net.WebSockets.WebSocketState.Open)
        {
            try
            {
                await Task.Delay(20000, _cts.Token);
                await SendAsync(new SignalMessage { Type = "heartbeat" });
            }
            catch { break; }
        }
    }

    /// <summary>
    /// Drops the message silently when the socket is not open. Serialization runs outside the lock,
    /// so the lock covers only the send, and CancellationToken.None keeps a send from being cut off
    /// by _cts.
    /// </summary>
    private async Task SendAsync(SignalMessage msg)
    {
        if (_ws?.State != System.Net.WebSockets.WebSocketState.Open) return;
        var json = JsonSerializer.Serialize(msg, _jsonOptions);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync();
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked for, so this loops. A return of 0 means the peer
    /// closed the connection.
    /// </summary>
    private static async Task ReadExactAsync(Stream s, byte[] buf, int count)
    {
        int off = 0;
        while (off < count) { int n = await s.ReadAsync(buf, off, count - off); if (n == 0) throw new EndOfStreamException("隧道连接提前关闭"); off += n; }
    }

    /// <summary>
    /// Does not dispose _cts, so ConnectAsync can dispose it right after calling this.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _ws?.Dispose();
    }

    /// <summary>
    /// Reads names without regard to case and writes camelCase, though the JsonPropertyName
    /// attributes fix the names anyway.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };
}

// ── 启动入口：命令行参数 --host --sigPort --dataPort --id，标准输入读命令 ──────────
public static class Program
{
    public static async Task Main(string[] args)
    {
        var cfg = new ConfigurationBuilder().AddCommandLine(args).Build();
        // Keys come from switches such as --host and --sigPort. int.Parse throws if a port value
        // is not numeric.
        using var client = new RelayClient(cfg["host"] ?? "localhost", int.Parse(cfg["sigPort"] ?? "9000"), int.Parse(cfg["dataPort"] ?? "9001"));
        string? peer = null;
        // Set to 'C' by connect and 'S' by accept. Its value is read when relay_info arrives, not
        // when the command is typed.
        char role = 'S';
        // Stays null until the tunnel handler assigns it, which is why send checks it first.
        StreamWriter? tunnel = null;
        client.OnRegistered += id => Console.WriteLine($"已注册，本机ID: {id}");
        client.OnIncomingRequest += from => Console.WriteLine($"收到 {from} 的连接请求（accept {from} 接受 / deny {from} 拒绝）");
        // Task.Run frees the receive loop. Without it, signal handling would wait for the whole
        // life of the tunnel.
        client.OnConnectionAccepted += (sessionId, relayPort) => _ = Task.Run(async () =>
        {
            Console.WriteLine($"连接已接受，会话 {sessionId}，中继端口 {relayPort}，正在建立隧道…");
            try
            {
                var stream = await client.ConnectTunnelAsync(sessionId, role);
                tunnel = new StreamWriter(stream) { AutoFlush = true };
                Console.WriteLine("隧道已建立，用 send TEXT 发送");
                // The reader and writer share one stream. Reading ends when the peer closes and
                // ReadLineAsync returns null.
                using var reader = new StreamReader(stream);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null) Console.WriteLine($"[{peer}] {line}");
                Console.WriteLine("隧道已关闭");
            }
            catch (Exception ex) { Console.WriteLine("隧道错误: " + ex.Message); }
        });
        client.OnConnectionDenied += reason => Console.WriteLine($"连接被拒绝: {reason}");
        client.OnPeerDisconnected += () => Console.WriteLine("对方已断开连接");
        client.OnRelayDisconnected += reason => Console.WriteLine(reason);
        await client.ConnectAsync(cfg["id"]);

        string? input;
        // The loop ends at end of input or on "quit".
        while ((input = Console.ReadLine()?.Trim()) != null && input != "quit")
        {
            // Splits at the first space only: "send hello world" gives "send" and "hello world".
            var parts = input.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "connect": peer = arg; role = 'C'; await client.RequestConnectAsync(arg); break;
                case "accept": peer = arg; role = 'S'; await client.AcceptAsync(arg); break;
                case "deny": await client.DenyAsync(arg); break;
                case "send":
                    if (tunnel == null) Console.WriteLine("隧道尚未建立");
                    else await tunnel.WriteLineAsync(arg);
                    break;
                default: Console.WriteLine("命令: connect ID | accept ID | deny ID | send TEXT | quit"); break;
            }
        }
        // Sends disconnect to the last peer, if any, before closing. The using declaration then
        // disposes the client.
        await client.DisconnectAsync(peer);
    }
}
