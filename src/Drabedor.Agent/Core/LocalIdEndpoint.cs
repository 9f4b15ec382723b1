using System.Net;
using System.Net.Sockets;

namespace Drabedor.Agent.Core;

/// <summary>
/// Yerel tarayıcı sayfalarının agent kimliğini sorabilmesi için 127.0.0.1:47811 üzerinde
/// basit bir HTTP ucu açar; {"id":"..."} döner, OPTIONS ön isteklerine boş yanıt verir.
/// </summary>
internal static class LocalIdEndpoint
{
    public const int Port = 47811;

    public static void Start(Func<string> id)
    {
        new Thread(() =>
        {
            TcpListener? l = null;
            for (var i = 1; l == null; i++)
            {
                try { l = new TcpListener(IPAddress.Loopback, Port); l.Start(); }
                catch (SocketException ex)
                {
                    l = null;
                    if (i == 60) { Log.Write("Yerel ID ucu açılamadı: " + ex.Message); return; }
                    Thread.Sleep(1000);
                }
            }
            while (true)
            {
                try
                {
                    using var c = l.AcceptTcpClient();
                    c.ReceiveTimeout = 2000;
                    using var s = c.GetStream();
                    var buf = new byte[2048];
                    var n = s.Read(buf, 0, buf.Length);
                    var body = "{\"id\":\"" + id() + "\"}";
                    var pre = System.Text.Encoding.ASCII.GetString(buf, 0, n).StartsWith("OPTIONS", StringComparison.Ordinal);
                    var resp =
                        "HTTP/1.1 200 OK\r\n" +
                        "Access-Control-Allow-Origin: *\r\n" +
                        "Access-Control-Allow-Private-Network: true\r\n" +
                        "Access-Control-Allow-Methods: GET\r\n" +
                        "Content-Type: application/json\r\n" +
                        $"Content-Length: {(pre ? 0 : body.Length)}\r\n" +
                        "Connection: close\r\n\r\n" +
                        (pre ? "" : body);
                    var b = System.Text.Encoding.ASCII.GetBytes(resp);
                    s.Write(b, 0, b.Length);
                }
                catch (Exception ex) when (ex is IOException or SocketException) { }
            }
        }) { IsBackground = true, Name = "LocalIdEndpoint" }.Start();
    }
}
