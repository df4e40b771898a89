// Stand-in for Microsoft SQL Server: reading and writing the TDS token stream.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Writes TDS tokens, little-endian.
    /// </summary>
    internal class TokenWriter
    {
        private MemoryStream _stream = new MemoryStream();

        public void Byte(byte value) { _stream.WriteByte(value); }
        public void Bytes(byte[] value) { _stream.Write(value, 0, value.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public byte[] ToArray() { return _stream.ToArray(); }

        /// <summary>A string with its length in characters as one byte.</summary>
        public void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A token with its body's length as two bytes.</summary>
        public void Token(byte type, TokenWriter body)
        {
            byte[] data = body.ToArray();
            Byte(type);
            UShort(data.Length);
            Bytes(data);
        }

        /// <summary>A DONE, DONEPROC or DONEINPROC token.</summary>
        public void Done(byte token, int status, int command, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        /// <summary>An ERROR token of severity 16, which the client raises as an exception.</summary>
        public void Error(string message)
        {
            TokenWriter body = new TokenWriter();
            body.Int(50000);
            body.Byte(1);
            body.Byte(16);
            body.UShort(message.Length);
            body.Bytes(Encoding.Unicode.GetBytes(message));
            body.BVarChar("SqlServerStandIn");
            body.BVarChar("");
            body.Int(1);
            Token(0xAA, body);
        }
    }

    /// <summary>
    /// Reads an RPC request's parameters.
    /// </summary>
    internal class TokenReader
    {
        private byte[] _data;
        private int _position;

        public TokenReader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool AtEnd { get { return _position >= _data.Length; } }
        public byte Peek() { return _data[_position]; }
        public byte Byte() { return _data[_position++]; }
        public ushort UShort() { ushort value = BitConverter.ToUInt16(_data, _position); _position += 2; return value; }

        public byte[] Bytes(int count)
        {
            byte[] value = new byte[count];
            Buffer.BlockCopy(_data, _position, value, 0, count);
            _position += count;
            return value;
        }

        /// <summary>The given number of UTF-16 characters.</summary>
        public string Text(int characters)
        {
            return Encoding.Unicode.GetString(Bytes(characters * 2));
        }

        /// <summary>A TYPE_INFO and its value.</summary>
        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26:
                    Byte();
                    int length = Byte();
                    byte[] value = Bytes(length);
                    return BitConverter.ToInt32(value, 0);
                case 0xE7:
                case 0xEF:
                    UShort();
                    Bytes(5);
                    return Encoding.Unicode.GetString(VarBytes());
                default:
                    throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
            }
        }

        private byte[] VarBytes()
        {
            return Bytes(UShort());
        }
    }
}
