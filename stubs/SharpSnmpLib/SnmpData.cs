// Replacement for the Lextm.SharpSnmpLib package (not served here): the SNMP data types the
// device plug-ins use, with the BER encoding and decoding behind them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// SharpSnmpLib's VersionCode also has V3 (value 3), which this stub leaves out.
    /// </summary>
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1
    }

    /// <summary>
    /// A value of a variable. ToBytes gives its BER encoding: tag, length and content.
    /// </summary>
    public interface ISnmpData
    {
        byte[] ToBytes();
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly uint[] _arcs;

        /// <summary>
        /// Takes the dotted form with or without a leading dot.
        /// </summary>
        public ObjectIdentifier(string text)
        {
            _arcs = text.TrimStart('.').Split('.').Select(uint.Parse).ToArray();
        }

        internal ObjectIdentifier(byte[] content)
        {
            var arcs = new List<uint>();
            uint arc = 0;
            foreach (var b in content)
            {
                arc = (arc << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0) continue;
                if (arcs.Count == 0)
                {
                    arcs.Add(Math.Min(arc / 40, 2));
                    arcs.Add(arc - arcs[0] * 40);
                }
                else
                    arcs.Add(arc);
                arc = 0;
            }
            _arcs = arcs.ToArray();
        }

        /// <summary>
        /// True when this identifier lies under the other one.
        /// </summary>
        internal bool IsWithin(ObjectIdentifier root)
        {
            return _arcs.Length > root._arcs.Length && root._arcs.SequenceEqual(_arcs.Take(root._arcs.Length));
        }

        public byte[] ToBytes()
        {
            var content = new List<byte>();
            for (var i = 1; i < _arcs.Length; i++)
            {
                var arc = i == 1 ? _arcs[0] * 40 + _arcs[1] : _arcs[i];
                var chunk = new Stack<byte>();
                chunk.Push((byte)(arc & 0x7F));
                while ((arc >>= 7) > 0)
                    chunk.Push((byte)(0x80 | (arc & 0x7F)));
                content.AddRange(chunk);
            }
            return Ber.Encode(Ber.ObjectId, content.ToArray());
        }

        /// <summary>
        /// The dotted form with a leading dot.
        /// </summary>
        public override string ToString()
        {
            return "." + string.Join(".", _arcs);
        }
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string text)
        {
            _raw = Encoding.UTF8.GetBytes(text);
        }

        internal OctetString(byte[] raw)
        {
            _raw = raw;
        }

        public byte[] ToBytes()
        {
            return Ber.Encode(Ber.Octets, _raw);
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(_raw);
        }
    }

    /// <summary>
    /// Every other value an agent sends: NULL, INTEGER, the application types and the v2
    /// exceptions, kept as tag and content.
    /// </summary>
    internal sealed class EncodedData : ISnmpData
    {
        internal readonly byte Tag;
        private readonly byte[] _content;

        internal EncodedData(byte tag, byte[] content)
        {
            Tag = tag;
            _content = content;
        }

        public byte[] ToBytes()
        {
            return Ber.Encode(Tag, _content);
        }

        public override string ToString()
        {
            switch (Tag)
            {
                case Ber.Integer:
                    return Ber.ToInteger(_content).ToString();
                case Ber.Null:
                    return "Null";
                case 0x40:
                    return new IPAddress(_content).ToString();
                case 0x41: // Counter32
                case 0x42: // Gauge32
                case 0x43: // TimeTicks
                case 0x46: // Counter64
                    return _content.Aggregate(0UL, (v, b) => (v << 8) | b).ToString();
                case 0x80:
                    return "NoSuchObject";
                case 0x81:
                    return "NoSuchInstance";
                case Ber.EndOfMibView:
                    return "EndOfMibView";
            }
            return BitConverter.ToString(_content);
        }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new EncodedData(Ber.Null, new byte[0]))
        {
        }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; private set; }
        public ISnmpData Data { get; private set; }
    }

    public sealed class Scope
    {
        internal Scope(Pdu pdu)
        {
            Pdu = pdu;
        }

        public Pdu Pdu { get; private set; }
    }

    public sealed class Pdu
    {
        internal Pdu(IList<Variable> variables)
        {
            Variables = variables;
        }

        public IList<Variable> Variables { get; private set; }
    }

    /// <summary>
    /// BER: each value is a tag byte, a length and the content.
    /// </summary>
    internal static class Ber
    {
        internal const byte Integer = 0x02, Octets = 0x04, Null = 0x05, ObjectId = 0x06, Sequence = 0x30;
        internal const byte GetNextRequest = 0xA1, Response = 0xA2, TrapV2 = 0xA7, EndOfMibView = 0x82;

        internal static byte[] Encode(byte tag, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            var length = content.Length < 0x80
                ? new[] { (byte)content.Length }
                : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        internal static byte[] EncodeInteger(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (!(value == 0 && bytes[0] < 0x80 || value == -1 && bytes[0] >= 0x80));
            return Encode(Integer, bytes.ToArray());
        }

        internal static long ToInteger(byte[] content)
        {
            return content.Aggregate(content.Length > 0 && content[0] >= 0x80 ? -1L : 0L, (v, b) => (v << 8) | b);
        }

        /// <summary>
        /// Splits the bytes into the values they hold, as tag and content. Bytes that are not
        /// BER throw.
        /// </summary>
        internal static List<KeyValuePair<byte, byte[]>> Decode(byte[] bytes)
        {
            var values = new List<KeyValuePair<byte, byte[]>>();
            var i = 0;
            while (i < bytes.Length)
            {
                var tag = bytes[i++];
                int length = bytes[i++];
                if ((length & 0x80) != 0)
                {
                    var count = length & 0x7F;
                    length = 0;
                    while (count-- > 0)
                        length = (length << 8) | bytes[i++];
                }
                var content = new byte[length];
                Array.Copy(bytes, i, content, 0, length);
                i += length;
                values.Add(new KeyValuePair<byte, byte[]>(tag, content));
            }
            return values;
        }

        /// <summary>
        /// The variables of a PDU's content: request id, error status, error index, bindings.
        /// </summary>
        internal static List<Variable> Variables(List<KeyValuePair<byte, byte[]>> pdu)
        {
            return Decode(pdu[3].Value).Select(binding =>
            {
                var pair = Decode(binding.Value);
                return new Variable(new ObjectIdentifier(pair[0].Value), ToData(pair[1].Key, pair[1].Value));
            }).ToList();
        }

        private static ISnmpData ToData(byte tag, byte[] content)
        {
            switch (tag)
            {
                case Octets:
                    return new OctetString(content);
                case ObjectId:
                    return new ObjectIdentifier(content);
            }
            return new EncodedData(tag, content);
        }
    }
}
