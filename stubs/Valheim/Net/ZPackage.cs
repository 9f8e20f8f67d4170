// Stand-in for the game's ZPackage: a byte buffer written and read with BinaryWriter/BinaryReader (little-endian, 7-bit-length-prefixed UTF-8 strings).
using System.IO;
using System.IO.Compression;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }


    public void SetPos(int pos) { m_stream.Position = pos; }
    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public void WriteCompressed(ZPackage pkg)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
        {
            byte[] raw = pkg.GetArray();
            gz.Write(raw, 0, raw.Length);
        }
        Write(ms.ToArray());
    }

    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        return m_reader.ReadBytes(n);
    }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }

    public ZPackage ReadCompressedPackage()
    {
        using (var gz = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress))
        {
            var ms = new MemoryStream();
            gz.CopyTo(ms);
            return new ZPackage(ms.ToArray());
        }
    }

    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Vector2i ReadVector2i() { var v = new Vector2i(); v.x = ReadInt(); v.y = ReadInt(); return v; }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(ReadLong(), ReadUInt()); }
}
