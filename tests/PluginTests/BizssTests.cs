using System;
using System.IO;
using System.Linq;
using System.Text;
using DevicesInt;
using izmer_bizss;
using Xunit;

namespace PluginTests
{
    /// <summary>
    /// BIZSS as the server calls it, against a UDP peer on 127.0.0.1:25001 playing the unit.
    /// </summary>
    public class BizssTests
    {
        private const string Ip = "127.0.0.1";
        /// <summary>
        /// The 40 characters read as: time "10:30", a space, date "13.12", quality "3", satellites
        /// "00008", standard "1234567", norm "15", delay "0001234" and difference "0000123". The
        /// expected texts below put "0," before the standard, delay and difference, and "1,5" for
        /// the norm.
        /// </summary>
        private const string Record = "10:30 13.1230000812345671500012340000123";

        private static UdpPeer Unit(Func<string, byte[]> answer)
        {
            return new UdpPeer(Ip, 25001, answer);
        }

        [Fact]
        public void GetstatusReportsEachFlagSetToOne()
        {
            // Flags 1, 0, 1 set the first and third flags, so the GPS and difference alarms are
            // reported, joined by ';'.
            using (Unit(command => command == "strta" ? new byte[] { 1, 0, 1 } : new byte[0]))
                Assert.Equal("Alarm:Отсутствие сигнала GPS;Alarm:Значение разницы превышает значение нормы",
                    ((IDeviceInterface)new BIZSS()).Getstatus(Ip));
            // A flag value of 2 gives "ok", so only the value 1 counts as an alarm.
            using (Unit(command => new byte[] { 0, 2, 0 }))
                Assert.Equal("ok", BIZSS.CallMethod("getstatus", Ip));
        }

        [Fact]
        public void GetparamsReadsTheRecordAtItsOffsets()
        {
            using (Unit(command => command == "strt" ? Encoding.ASCII.GetBytes(Record) : new byte[0]))
                Assert.Equal("Количество спутников:00008;Качество сигнала:3;Дата/Время:13.12/10:30;Эталон:0,1234567;" +
                             "Норма:1,5;Задержка:0,0001234;Разница:0,0000123;", BIZSS.CallMethod("getparams", Ip));
        }

        [Fact]
        public void GetlogWritesTheFilledSlotsFromTheLastOne()
        {
            // Slot 0 and slot 2 are filled and slot 1 keeps its 0xFF marker, so the expected file
            // lists slot 2 before slot 0.
            var log = Enumerable.Repeat((byte)0xFF, 27 * 28).ToArray();
            log[0] = 0;
            Encoding.ASCII.GetBytes("1 12.12 08:05   12.12 08:40", 0, 27, log, 1);
            log[2 * 28] = 2;
            Encoding.ASCII.GetBytes("3 13.12 09:15   13.12 09:20", 0, 27, log, 2 * 28 + 1);
            var path = Path.GetTempFileName();
            using (Unit(command => command == "l" ? log : new byte[0]))
                Assert.Equal("ok", BIZSS.CallMethod("getlog", Ip, path));

            // The log holds only day and month, so the expected times take the current year.
            var year = DateTime.Now.Year;
            Assert.Equal(new[]
            {
                "Severity;Name;Source;Details;Time;OffTime",
                "Alarm;Значение разницы превышает значение нормы;;;" + year + "-12-13 09:15;" + year + "-12-13 09:20",
                "Alarm;Отсутствие сигнала GPS;;;" + year + "-12-12 08:05;" + year + "-12-12 08:40"
            }, File.ReadAllLines(path));
        }

        [Fact]
        public void SetparamsSendsNineDigitValues()
        {
            using (var unit = Unit(command => new byte[] { 0 }))
            {
                Assert.Equal("ok", BIZSS.CallMethod("setparams", Ip, "123000015"));
                // The digits travel as the values 0 to 9, not as ASCII characters.
                Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 1, 5 }, unit.Requests.Single());
                // Eight digits are rejected before anything is sent, so the peer still holds one
                // request.
                Assert.Equal("err:wrong_input_data:length", BIZSS.CallMethod("setparams", Ip, "12300001"));
                Assert.Single(unit.Requests);
            }
        }

        [Fact]
        public void ControllerListsParametersWithStandardAndNormSettable()
        {
            using (Unit(command => Encoding.ASCII.GetBytes(Record)))
            {
                var list = new BIZSS().GetController(Ip).GetParametersList();
                Assert.Equal(new[] { "Количество спутников", "Качество сигнала", "Дата/Время", "Эталон", "Норма", "Задержка", "Разница" },
                    list.Select(p => p.Name));
                Assert.Equal("13.12/10:30", list[2].Value);
                Assert.Equal(new[] { "Эталон", "Норма" }, list.Where(p => p.CanSet).Select(p => p.Name));
            }
            // GetParametersList throws on an address it cannot parse, while CallMethod turns the
            // same case into an "err:" text.
            var error = Assert.Throws<Exception>(() => new BIZSS().GetController("unit").GetParametersList());
            Assert.Equal("Неверный ip-адрес", error.Message);
        }

        [Fact]
        public void NoUnitAndBadAddressGiveTheirErrors()
        {
            Assert.Equal("err:Нет связи с устройством", BIZSS.CallMethod("getstatus", "127.0.0.9"));
            Assert.Equal("err:Неверный ip-адрес", BIZSS.CallMethod("getstatus", "unit"));
        }

        [Fact]
        public void CallMethodRejectsUnknownFunctionsAndMissingArguments()
        {
            Assert.Equal("err:Такой функции не существует", BIZSS.CallMethod("reboot", Ip));
            Assert.Equal("err:wrong_input_data:arguments_count", BIZSS.CallMethod("getlog", Ip));
        }
    }
}
