// Stand-in for the BIZSS measuring unit: answers the unit's UDP protocol, as BIZSS.cs reads it,
// on <address>:25001, from a state file.
//   mono BizssUnit.exe <address> <state file>
// State file lines (see bizss-state.txt):
//   flags <GPS> <10 MHz / 1 PPS> <difference>   alarm flags, 1 is an alarm
//   record <40 characters>                      the parameter record: time, date, quality,
//                                               satellites, standard, norm, delay, difference
//   log <27 characters>                         one log slot each, from slot 0 on; the other
//                                               slots of the 27 are empty
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BizssUnit
{
    static class Program
    {
        private const int Port = 25001;
        private const int Slots = 27, SlotSize = 28;

        static void Main(string[] args)
        {
            var flags = new byte[3];
            var record = new byte[40];
            var log = Enumerable.Repeat((byte)0xFF, Slots * SlotSize).ToArray();
            var slot = 0;
            foreach (var line in File.ReadAllLines(args[1]).Where(l => l.Contains(' ')))
            {
                var value = line.Substring(line.IndexOf(' ') + 1);
                switch (line.Substring(0, line.IndexOf(' ')))
                {
                    case "flags":
                        flags = value.Split(' ').Select(byte.Parse).ToArray();
                        break;
                    case "record":
                        record = Encoding.ASCII.GetBytes(value);
                        break;
                    case "log":
                        // The first byte of a slot is 0xFF when it is empty: here the slot number.
                        log[slot * SlotSize] = (byte)slot;
                        Encoding.ASCII.GetBytes(value, 0, SlotSize - 1, log, slot * SlotSize + 1);
                        slot++;
                        break;
                }
            }

            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(args[0]), Port)))
            {
                Console.WriteLine("BIZSS unit on " + args[0] + ":" + Port);
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var request = udp.Receive(ref from);
                    var command = Encoding.ASCII.GetString(request);
                    byte[] reply;
                    if (command == "strta")
                        reply = flags;
                    else if (command == "strt")
                        reply = record;
                    else if (command == "l")
                        reply = log;
                    else if (request.Length == 9)
                    {
                        // 7 standard digits and 2 norm digits, sent as values 0 to 9.
                        for (var i = 0; i < 9; i++)
                            record[17 + i] = (byte)('0' + request[i]);
                        reply = Encoding.ASCII.GetBytes("ok");
                        command = "set " + string.Join("", request);
                    }
                    else
                        continue;
                    Console.WriteLine(from + ": " + command);
                    udp.Send(reply, reply.Length, from);
                }
            }
        }
    }
}
