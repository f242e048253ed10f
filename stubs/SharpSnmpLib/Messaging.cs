// Replacement for the Lextm.SharpSnmpLib package (not served here): SNMP v1 and v2c walks over
// UDP and the v2 trap read from a received datagram.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode
    {
        WithinSubtree
    }

    /// <summary>
    /// The agent did not answer in time.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public static class Messenger
    {
        private static int _requestId = Environment.TickCount & 0xFFFF;

        /// <summary>
        /// Sends GetNext requests from table on and appends each variable that lies under table to
        /// list. Ends at the first variable outside it, at endOfMibView or at an error status
        /// (noSuchName is how an SNMP v1 agent marks the end of its MIB).
        /// </summary>
        public static void Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            using (var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ReceiveTimeout = timeout;
                var next = table;
                while (true)
                {
                    var id = ++_requestId;
                    var request = Ber.Encode(Ber.Sequence, Ber.EncodeInteger((int)version), community.ToBytes(),
                        Ber.Encode(Ber.GetNextRequest, Ber.EncodeInteger(id), Ber.EncodeInteger(0), Ber.EncodeInteger(0),
                            Ber.Encode(Ber.Sequence, Ber.Encode(Ber.Sequence, next.ToBytes(), Ber.Encode(Ber.Null)))));
                    socket.SendTo(request, endpoint);
                    var pdu = Receive(socket, endpoint, timeout);
                    if (Ber.ToInteger(pdu[1].Value) != 0)
                        return;
                    var variable = Ber.Variables(pdu)[0];
                    var data = variable.Data as EncodedData;
                    if (data != null && data.Tag == Ber.EndOfMibView || !variable.Id.IsWithin(table))
                        return;
                    list.Add(variable);
                    next = variable.Id;
                }
            }
        }

        /// <summary>
        /// Waits for the agent's response and gives its PDU's fields.
        /// </summary>
        private static List<KeyValuePair<byte, byte[]>> Receive(Socket socket, IPEndPoint endpoint, int timeout)
        {
            var buffer = new byte[65535];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try
            {
                length = socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode != SocketError.TimedOut && e.SocketErrorCode != SocketError.WouldBlock)
                    throw;
                throw new TimeoutException("Request timed out after " + timeout + " ms: " + endpoint);
            }
            var message = Ber.Decode(Ber.Decode(buffer.Take(length).ToArray())[0].Value);
            return Ber.Decode(message[2].Value);
        }
    }

    /// <summary>
    /// An SNMP v2c trap. Enterprise is the value of snmpTrapOID.0; Scope.Pdu.Variables are the
    /// variables that follow sysUpTime.0 and snmpTrapOID.0, in the order sent.
    /// </summary>
    public sealed class TrapV2Message
    {
        /// <summary>
        /// Reads the trap from the datagram as it was received; anything else throws.
        /// </summary>
        public TrapV2Message(byte[] datagram)
        {
            var message = Ber.Decode(datagram);
            if (message.Count != 1 || message[0].Key != Ber.Sequence)
                throw new FormatException("not an SNMP message");
            var fields = Ber.Decode(message[0].Value);
            if (fields.Count != 3 || fields[2].Key != Ber.TrapV2)
                throw new FormatException("not an SNMP v2 trap");
            var variables = Ber.Variables(Ber.Decode(fields[2].Value));
            Enterprise = (ObjectIdentifier)variables[1].Data;
            Scope = new Scope(new Pdu(variables.Skip(2).ToList()));
        }

        public ObjectIdentifier Enterprise { get; private set; }
        public Scope Scope { get; private set; }
    }
}
