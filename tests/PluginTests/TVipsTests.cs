/*
 * Exercises the T-VIPS plugin against two local SNMP agents: status strings from the alarm table,
 * log files built from the log table, traps received over UDP and merged into a later log, and the
 * control URL. Each test writes its log into its own new directory under the temp path. The plugin
 * keeps working copies in T_VIPS_temp beside that log, and flush removes them, so both tests that
 * write logs end by calling flush.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DevicesInt;
using t_vips_analizator;
using Xunit;

namespace PluginTests
{
    /// <summary>
    /// Starts the T-VIPS stand-in (stubs/tvips-snmpd.conf, 127.0.0.3) and a unit with an alarm
    /// of unknown severity and a log whose Details column is a row short (127.0.0.5).
    /// </summary>
    public sealed class TVipsUnits : IDisposable
    {
        private readonly Snmpd _unit = new Snmpd("tvips-snmpd.conf");
        /// <summary>
        /// Row 1 of the log table has a Details value (column 13) and row 2 has none, which makes
        /// that column one row short; alarm severity 7 is the value getstatus cannot map.
        /// </summary>
        private readonly Snmpd _unknown = new Snmpd(null,
            "agentaddress udp:127.0.0.5:161\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.20.1.5.1 integer 7\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.3.1 integer 5\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.6.1 octet_str \"Input loss\"\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.11.1 octet_str \"ASI 1\"\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.13.1 octet_str \"No signal\"\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.14.1 octet_str 0x07EA0C0D0A1E0000\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.2.1 object_id .1.3.6.1.4.1.22909.1.1.0.2\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.7.1 integer 101\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.3.2 integer 3\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.6.2 octet_str \"PCR jitter\"\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.11.2 octet_str \"TS 2\"\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.14.2 octet_str 0x07EA0C0D0B0F0500\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.2.2 object_id .1.3.6.1.4.1.22909.1.1.0.2\n" +
            "override .1.3.6.1.4.1.22909.1.1.1.21.1.7.2 integer 102\n");

        public void Dispose()
        {
            _unit.Dispose();
            _unknown.Dispose();
        }
    }

    public class TVipsTests : IClassFixture<TVipsUnits>
    {
        private const string Ip = "127.0.0.3";
        private readonly string _logPath;

        public TVipsTests()
        {
            Output.Enter();
            // A GUID directory keeps each test's files apart, because xUnit builds a new class
            // instance for every test.
            _logPath = Path.Combine(Path.GetTempPath(), "tvips-" + Guid.NewGuid(), "tvips_x_1.log");
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
        }

        /// <summary>
        /// Location of the plugin's working copy for device id tvips_1, in T_VIPS_temp beside the
        /// log.
        /// </summary>
        private string TempFile
        {
            get { return Path.Combine(Path.GetDirectoryName(_logPath), "T_VIPS_temp", "tvips_1.log"); }
        }

        [Fact]
        public void GetstatusDescribesEachAlarmRow()
        {
            Assert.Equal("Critical:ASI 1 - Input loss. No signal;Warning:TS 2 - PCR jitter;Major:TS 1 - CC errors. 12 errors/min;",
                T_VIPS.CallMethod("getstatus", Ip));
            Assert.Equal("err:Ошибка определения приоритета ошибки", T_VIPS.CallMethod("getstatus", "127.0.0.5"));
            // With no agent on .9, this plugin returns the short no_cnnctn code, not a sentence.
            Assert.Equal("err:no_cnnctn", T_VIPS.CallMethod("getstatus", "127.0.0.9"));
        }

        [Fact]
        public void GetlogWritesTheUnitsLogAndFlushRemovesTheTempFiles()
        {
            Assert.Equal("ok", T_VIPS.CallMethod("getlog", Ip, _logPath));
            // A header comes first, then one line per log row, each ending with a semicolon; an
            // empty field shows as nothing between separators.
            Assert.Equal(new[]
            {
                "Severity;Name;Source;Details;Time;OffTime",
                "Major;Input loss;ASI 1;No signal;2026-12-13 10:30:0;2026-12-13 10:45:0;",
                "Warning;Config changed;Unit;;2026-12-13 11:0:0;2026-12-13 11:0:0;",
                "Minor;PCR jitter;TS 2;Above limit;2026-12-13 11:15:5;;"
            }, File.ReadAllLines(_logPath));
            // The temp copy keeps one more trailing field per row than the written log does.
            Assert.Contains("Minor;PCR jitter;TS 2;Above limit;2026-12-13 11:15:5;;103;", File.ReadAllLines(TempFile));

            var shortLog = Path.Combine(Path.GetDirectoryName(_logPath), "tvips_x_5.log");
            Assert.Equal("ok", T_VIPS.CallMethod("getlog", "127.0.0.5", shortLog));
            Assert.Contains("Major;Input loss;ASI 1;No signal;2026-12-13 10:30:0;;", File.ReadAllLines(shortLog));

            Assert.Equal("ok", T_VIPS.CallMethod("flush"));
            // flush removes the whole T_VIPS_temp directory, not only the files inside it.
            Assert.False(Directory.Exists(Path.GetDirectoryName(TempFile)));
        }

        [Fact]
        public void TrapIsMergedIntoTheNextLogOfItsDevice()
        {
            IDeviceInterface device = new T_VIPS();
            // Bytes that are not an SNMP message are refused with the wrong_input_data error
            // naming serializedTrap.
            Assert.Equal("err:wrong_input_data: serializedTrap", device.TrapHandle("tvips_1", Encoding.ASCII.GetBytes("trap"), DateTime.Now));

            // Port 0 lets the OS choose a free port. snmptrap sends a real v2c packet there, and
            // its raw bytes go to TrapHandle unchanged.
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var v = " .1.3.6.1.4.1.22909.1.1.3.";
                // The empty uptime argument and trap OID 22909.1.1.0.2 precede the varbinds.
                // Suffix 1 carries severity 5, 4 the name, 9 the source and 10 the details.
                Process.Start("snmptrap", "-v 2c -c public 127.0.0.1:" + ((IPEndPoint)receiver.Client.LocalEndPoint).Port +
                    " '' .1.3.6.1.4.1.22909.1.1.0.2" + v + "1 i 5" + v + "2 i 0" + v + "3 i 0" + v + "4 s \"Fan failure\"" +
                    v + "5 i 201" + v + "6 i 0" + v + "7 i 0" + v + "8 i 0" + v + "9 s \"PSU 2\"" + v + "10 s \"Fan 1 stopped\"");
                // Receive throws after 10 seconds instead of blocking forever if no trap arrives.
                receiver.Client.ReceiveTimeout = 10000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The time passed here becomes the row's Time, not the moment of receipt: 12, 5
                // and 7 print unpadded as 12:5:7, and OffTime stays empty.
                Assert.Equal("ok", device.TrapHandle("tvips_1", receiver.Receive(ref from), new DateTime(2026, 12, 13, 12, 5, 7)));
            }

            Assert.Equal("ok", device.Getlog(Ip, _logPath));
            Assert.Contains("Major;Fan failure;PSU 2;Fan 1 stopped;2026-12-13 12:5:7;;", File.ReadAllLines(_logPath));
            // Clears T_VIPS_temp so that later tests start without this trap's row.
            Assert.Equal("ok", T_VIPS.CallMethod("flush"));
        }

        [Fact]
        public void ControllerIsTheUnitsWebPage()
        {
            // The controller is the unit's address as an http URL with a trailing slash.
            Assert.Equal("http://" + Ip + "/", new T_VIPS().GetController(Ip).GetControl());
        }

        [Fact]
        public void CallMethodNeedsTheSnmpLibraryBesideIt()
        {
            // The unknown-name check runs while the working directory still holds the library.
            Assert.Equal("err:Такой функции не существует", T_VIPS.CallMethod("reboot"));
            Environment.CurrentDirectory = Path.GetTempPath();
            Assert.Equal("err:Библиотека SharpSnmpLib.dll не найдена", T_VIPS.CallMethod("getstatus", Ip));
        }
    }
}
