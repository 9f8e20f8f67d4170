// Stand-in for the game's network transport (Steam/PlayFab sockets): a TCP socket carrying whole ZPackages (int32 length + bytes), and a TCP listener for the server.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public partial class ZTcpSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private readonly string m_hostName;
    private volatile bool m_connected = true;

    public ZTcpSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = client.Client.RemoteEndPoint != null ? client.Client.RemoteEndPoint.ToString() : "";
        new Thread(ReadLoop) { IsBackground = true, Name = "ZTcpSocket " + m_hostName }.Start();
    }

    /// <summary>Connects to a server; null when nobody answers there.</summary>
    public static ZTcpSocket Connect(string host, int port)
    {
        try { return new ZTcpSocket(new TcpClient(host, port)); }
        catch (SocketException) { return null; }
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true)
            {
                int size = reader.ReadInt32();
                m_received.Enqueue(new ZPackage(reader.ReadBytes(size)));
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    public bool IsConnected() { return m_connected; }

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        Buffer.BlockCopy(data, 0, frame, 4, data.Length);
        try { m_stream.Write(frame, 0, frame.Length); }
        catch (Exception) { m_connected = false; }
    }

    public ZPackage Recv() { return m_received.TryDequeue(out ZPackage pkg) ? pkg : null; }

    /// <summary>Sends are written at once, so nothing waits in a queue.</summary>
    public int GetSendQueueSize() { return 0; }

    public string GetHostName() { return m_hostName; }

    public void Dispose()
    {
        m_connected = false;
        m_client.Close();
    }
}

public partial class ZTcpListener : IDisposable
{
    private readonly TcpListener m_listener;

    public ZTcpListener(int port)
    {
        m_listener = new TcpListener(IPAddress.Any, port);
        m_listener.Start();
    }

    /// <summary>The next connection waiting, or null.</summary>
    public ZTcpSocket Accept()
    {
        return m_listener.Pending() ? new ZTcpSocket(m_listener.AcceptTcpClient()) : null;
    }

    public void Dispose() { m_listener.Stop(); }
}
