// Stand-in for Microsoft SQL Server: writes the TDS tokens of a server's answer.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public enum ColumnType
    {
        Int,
        BigInt,
        Bit,
        Float,
        NVarChar,
    }

    public class TdsWriter : BinaryWriter
    {
        public const byte TokenDone = 0xFD;
        public const byte TokenDoneProc = 0xFE;
        public const byte TokenDoneInProc = 0xFF;
        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;
        public const ushort DoneAttention = 0x20;

        // Latin1_General, case-insensitive: LCID 0x0409 with its flags and sort id.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public TdsWriter()
            : base(new MemoryStream())
        {
        }

        public byte[] ToArray() => ((MemoryStream)OutStream).ToArray();

        public void BVarChar(string text)
        {
            Write((byte)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>A token whose body is preceded by its length in bytes.</summary>
        public void Sized(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            var bytes = inner.ToArray();
            Write(token);
            Write((ushort)bytes.Length);
            Write(bytes);
        }

        public void Done(byte token, ushort status, long count)
        {
            Write(token);
            Write(status);
            // Every DONE token here carries this same command value, whereas SQL Server reports
            // the kind of statement that finished.
            Write((ushort)0xC1);
            Write(count);
        }

        public void Error(string message)
        {
            Sized(0xAA, t =>
            {
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                t.BVarChar("SqlServerStandIn");
                t.BVarChar("");
                t.Write(1);
            });
        }

        public void ColumnMetadata(string[] names, ColumnType[] types)
        {
            Write((byte)0x81);
            Write((ushort)names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                Write(0u);
                Write((ushort)1);
                switch (types[i])
                {
                    case ColumnType.Int: Write(new byte[] { 0x26, 4 }); break;
                    case ColumnType.BigInt: Write(new byte[] { 0x26, 8 }); break;
                    case ColumnType.Bit: Write(new byte[] { 0x68, 1 }); break;
                    case ColumnType.Float: Write(new byte[] { 0x6D, 8 }); break;
                    default:
                        Write((byte)0xE7);
                        // Text columns always announce 8000 bytes here, whereas SQL Server sends
                        // each column's declared length.
                        Write((ushort)8000);
                        Write(Collation);
                        break;
                }

                BVarChar(names[i]);
            }
        }

        public void Row(object[] values, ColumnType[] types)
        {
            Write((byte)0xD1);
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var isNull = value is DBNull;
                switch (types[i])
                {
                    case ColumnType.Int:
                        Write((byte)(isNull ? 0 : 4));
                        if (!isNull) Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                        break;
                    case ColumnType.BigInt:
                        Write((byte)(isNull ? 0 : 8));
                        if (!isNull) Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                        break;
                    case ColumnType.Bit:
                        Write((byte)(isNull ? 0 : 1));
                        if (!isNull) Write((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                        break;
                    case ColumnType.Float:
                        Write((byte)(isNull ? 0 : 8));
                        if (!isNull) Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        break;
                    default:
                        if (isNull)
                        {
                            Write((ushort)0xFFFF);
                            break;
                        }

                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        Write((ushort)bytes.Length);
                        Write(bytes);
                        break;
                }
            }
        }
    }
}
