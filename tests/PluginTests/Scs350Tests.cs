/*
 * Runs the SCS 350 plugin against three local SNMP agents and checks its status strings, its
 * no-agent error and its dispatch by method name. Scs350Units is shared through IClassFixture, so
 * xUnit starts every agent once before this class's tests and stops them all in Dispose
 * afterwards.
 */
using System;
using System.IO;
using SCS_350_snmp;
using Xunit;

namespace PluginTests
{
    /// <summary>
    /// Starts the SCS 350 stand-in (stubs/scs350-snmpd.conf, 127.0.0.2), a unit whose values
    /// are all 1 (127.0.0.4) and one with nothing in the first branch (127.0.0.6).
    /// </summary>
    public sealed class Scs350Units : IDisposable
    {
        /// <summary>
        /// Takes its settings from the named conf file, while the other two agents pass null and
        /// give theirs as inline text.
        /// </summary>
        private readonly Snmpd _alarms = new Snmpd("scs350-snmpd.conf");
        private readonly Snmpd _normal = new Snmpd(null,
            "agentaddress udp:127.0.0.4:161\n" +
            "override .1.3.6.1.4.1.21678.20.10.1.1.1.1 integer 5\n" +
            "override .1.3.6.1.4.1.21678.20.10.1.1.2.1 integer 1\n" +
            "override .1.3.6.1.4.1.21678.20.13.1.2.1 integer 1\n" +
            "override .1.3.6.1.4.1.21678.20.18.1.1.1 integer 1\n");
        private readonly Snmpd _firstBranchEmpty = new Snmpd(null,
            "agentaddress udp:127.0.0.6:161\n" +
            "override .1.3.6.1.4.1.21678.20.15.1.2.1 integer 4\n");

        public void Dispose()
        {
            _alarms.Dispose();
            _normal.Dispose();
            _firstBranchEmpty.Dispose();
        }
    }

    public class Scs350Tests : IClassFixture<Scs350Units>
    {
        public Scs350Tests()
        {
            Output.Enter();
        }

        [Fact]
        public void GetstatusReportsEachValueOtherThanOneWithItsDescription()
        {
            // Entries follow walk order and each one ends with a semicolon, so the expected text
            // is a plain concatenation.
            Assert.Equal("Alarm:Branch 20.10.1.1, column 2 [2]: 0;" +
                         "Alarm:Branch 20.14.1, column 2 [1]: 3;" +
                         "Alarm:Branch 20.17.1, column 1 [1]: 2;", Scs350Worker.CallMethod("getstatus", "127.0.0.2"));
            // The text comes from the OID after the enterprise prefix: 20.15.1.2.1 = 4 becomes
            // branch 20.15.1, column 2, index [1], value 4, even though the first branch has no
            // rows.
            Assert.Equal("Alarm:Branch 20.15.1, column 2 [1]: 4;", Scs350Worker.CallMethod("getstatus", "127.0.0.6"));
        }

        [Fact]
        public void GetstatusIsOkWhenEveryValueIsOne()
        {
            Assert.Equal("ok", new Scs350Worker().Getstatus("127.0.0.4"));
        }

        [Fact]
        public void GetstatusWithoutAgentReportsNoLink()
        {
            // No agent listens on .9, so no reply arrives and the no-link error text comes back
            // instead of a status.
            Assert.Equal("err:Нет связи с устройством", Scs350Worker.CallMethod("getstatus", "127.0.0.9"));
        }

        [Fact]
        public void CallMethodNeedsTheSnmpLibraryBesideIt()
        {
            // The unknown-name check runs while the working directory still holds the library;
            // after the directory change, the same kind of call fails on the missing library.
            Assert.Equal("err:Такой функции не существует", Scs350Worker.CallMethod("reboot"));
            Environment.CurrentDirectory = Path.GetTempPath();
            Assert.Equal("err:Библиотека SharpSnmpLib.dll не найдена", Scs350Worker.CallMethod("getstatus", "127.0.0.2"));
        }
    }
}
