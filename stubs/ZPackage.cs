// Stand-in for the game's ZPackage: a byte buffer with a read/write position. Values are stored
// little-endian as BinaryWriter writes them; strings carry a length prefix, and Write(byte[])
// writes the array's length as an int before its bytes. Not the game's code.
using System.IO;
using System.Text;

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(ushort data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public int ReadInt() => _reader.ReadInt32();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public ushort ReadUShort() => _reader.ReadUInt16();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    /// <summary>Reads exactly count bytes; a shorter remainder throws.</summary>
    public byte[] ReadByteArray(int count)
    {
        byte[] data = _reader.ReadBytes(count);
        if (data.Length != count) throw new EndOfStreamException();
        return data;
    }

    /// <summary>Reads an array written by Write(byte[]): its length, then its bytes.</summary>
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());

    public int Size() => (int)_stream.Length;
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public byte[] GetArray() => _stream.ToArray();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}
