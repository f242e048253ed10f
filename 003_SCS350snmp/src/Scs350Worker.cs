/*
 * Polls an SNMP device's status subtrees and turns abnormal values into one semicolon-separated
 * alarm string. The static constructor configures a shared SnmpWorker once with seven subtree
 * roots. GetStatus walks those roots and skips the ignored branch. Each remaining value other than
 * "1" becomes a VariableWithError whose Info is looked up in a MIB file. CallMethod dispatches on
 * a function-name string and turns exceptions into "err:" strings. The instance IDeviceInterface
 * members forward to the static methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using DevicesInt;
using Lextm.SharpSnmpLib;

namespace SCS_350_snmp
{
    public class Scs350Worker : IDeviceInterface
    {
        private static readonly SnmpWorker Worker;
        /// <summary>
        /// Entries are compared with GetOidHead of each returned id, so
        /// ".1.3.6.1.4.1.21678.20.10.1.1.1.7" is skipped because its head equals the single entry.
        /// </summary>
        private static readonly List<string> IgnoreOids;

        static Scs350Worker()
        {
            Worker = new SnmpWorker();
            IgnoreOids = new List<string>
            {
                ".1.3.6.1.4.1.21678.20.10.1.1.1"
            };
            // The roots are walked in this order, so result[i] in GetStatus holds the values under
            // the i-th root.
            Worker.SetStatusOids(new List<string>
            {
                ".1.3.6.1.4.1.21678.20.10.1.1",
                ".1.3.6.1.4.1.21678.20.13.1",
                ".1.3.6.1.4.1.21678.20.14.1",
                ".1.3.6.1.4.1.21678.20.15.1",
                ".1.3.6.1.4.1.21678.20.16.1",
                ".1.3.6.1.4.1.21678.20.17.1",
                ".1.3.6.1.4.1.21678.20.18.1"
            });
        }

        public static string GetStatus(string ip)
        {
            var result = Worker.GetStatusVariables(ip);
            // Only a walk in which every branch came back empty is reported as "ok" here.
            if (result.All(list => list.Count == 0))
                return "ok";
            // SnmpHelper.Walk puts a lone ".1.3" variable into result[0] when a walk times out. In
            // that case All above stops at result[0], which has one item, so the null entries left
            // after it are never touched.
            if (result[0].Count > 0 && result[0][0].Id.ToString() == ".1.3")
                return "err:Нет связи с устройством";
            var message = new List<VariableWithError>();
            var retStr = new StringBuilder();
            foreach (var list in result)
            {
                // Guards against entries that SnmpHelper.Walk left unset.
                if (list == null)
                    continue;
                foreach (var variable in list)
                {
                    if (IgnoreOids.Contains(GetOidHead(variable.Id.ToString())))
                        continue;
                    // Only a value whose text is exactly "1" counts as normal; any other value,
                    // including text such as "1.0", raises an alarm.
                    if (variable.Data.ToString() != "1")
                    {
                        var variableWithError = new VariableWithError
                        {
                            Oid = variable.Id.ToString(),
                            Data = variable.Data.ToString(),
                            OidTail = GetOidTail(variable.Id.ToString())
                        };
                        // FillInfo opens and closes the MIB file once for each alarmed variable.
                        FillInfo(ref variableWithError);
                        message.Add(variableWithError);
                        // Each alarm is written as "Alarm:" plus the variable's string form,
                        // followed by ";".
                        retStr.Append(String.Join(":", new[] {"Alarm", variableWithError.ToString() }) + ";");
                    }
                }
            }
            // The builder stays empty when every value was "1" or sat in the ignored branch.
            return retStr.Length < 1 ? "ok" : retStr.ToString();
        }

        /// <summary>
        /// Builds the search key as "-- " plus the OID head without its leading dot. For example,
        /// ".1.3.6.1.4.1.21678.20.13.1.2.3" gives the key "-- 1.3.6.1.4.1.21678.20.13.1.2".
        /// </summary>
        private static void FillInfo(ref VariableWithError variable)
        {
            var reader = new MibMyReader("SCREENSERVICE-MAINMETERvX14-MIB.my");
            var key = new StringBuilder(variable.Oid.Length + 2);
            key.Append("-- ");
            var head = GetOidHead(variable.Oid);
            head = head.Remove(0, 1);
            key.Append(head);
            variable.Info = reader.FindDescription(key.ToString());
            reader.CloseStream();
        }

        /// <summary>
        /// Drops the last component together with the dot before it. For ".1.3.6.5", the last part
        /// "5" gives 8 - 1 - 1 = 6, so the result is ".1.3.6".
        /// </summary>
        private static string GetOidHead(string oid)
        {
            var split = oid.Split('.');

            return oid.Remove(oid.Length - split[split.Length - 1].Length - 1);
        }

        /// <summary>
        /// Returns the text after the last dot, for example "5" for ".1.3.6.5".
        /// </summary>
        private static string GetOidTail(string oid)
        {
            var split = oid.Split('.');

            return split[split.Length - 1];
        }

        /// <summary>
        /// pars[0] is taken as the device IP. Calling with no arguments throws
        /// IndexOutOfRangeException, which is mapped to an argument-count error. Any other
        /// exception becomes "err:" plus its message.
        /// </summary>
        [Obfuscation(Feature = "DllExport")]
        public static string CallMethod(string func, params object[] pars)
        {
            // Both paths are relative, so they resolve against the process's current directory.
            if (!File.Exists(@"Resources\Libs\SharpSnmpLib.dll") && !File.Exists(@"SharpSnmpLib.dll"))
                return "err:Библиотека SharpSnmpLib.dll не найдена";
            switch (func)
            {
                case "getstatus":
                    try
                    {
                        return GetStatus(pars[0].ToString());
                    }
                    catch (Exception e)
                    {
                        if (e is IndexOutOfRangeException)
                            return "err:wrong_input_data:arguments_count";
                        return "err:" + e.Message;
                    }
                case "getparams":
                    try
                    {
                        return Getparams(pars[0].ToString());
                    }
                    catch (Exception e)
                    {
                        if (e is IndexOutOfRangeException)
                            return "err:Неверное количество аргументов";
                        return "err:" + e.Message;
                    }
                case "traphandle":
                    try
                    {
                        // The trap branch ignores pars and always passes an empty name, an empty
                        // byte array and the current time.
                        return TrapHandle("", new byte[0], DateTime.Now);
                    }
                    catch (Exception e)
                    {
                        if (e is IndexOutOfRangeException)
                            return "err:Неверное количество аргументов";
                        return "err:" + e.Message;
                    }
                case "getlog":
                    try
                    {
                        return "err:not_implemented";
                    }
                    catch (Exception e)
                    {
                        if (e is IndexOutOfRangeException)
                            return "err:wrong_input_data:arguments_count";
                        return "err:" + e.Message;
                    }
                case "flush":
                    try
                    {
                        return Flush();
                    }
                    catch (Exception e)
                    {
                        return "err:" + e.Message;
                    }
            }
            // Reached only when func matches none of the case labels; matching is case-sensitive.
            return "err:Такой функции не существует";
        }

        private static string Flush()
        {
            return "ok";
        }

        /// <summary>
        /// The ip argument is not used; each call returns a new controller.
        /// </summary>
        public DeviceControl GetController(string ip)
        {
            return new Scs350Controller();
        }

        public string Getstatus(string ip)
        {
            return GetStatus(ip);
        }

        /// <summary>
        /// The explicit interface member forwards to the static method, so interface callers and
        /// CallMethod share one path.
        /// </summary>
        string IDeviceInterface.Getparams(string ip)
        {
            return Getparams(ip);
        }

        public static string Getparams(string ip)
        {
            return "not_implemented";
        }

        public string Getlog(string ip, string logFilePath)
        {
            return "not_implemented";
        }

        string IDeviceInterface.TrapHandle(string devName, byte[] serializedTrap, DateTime date)
        {
            return TrapHandle(devName, serializedTrap, date);
        }

        public static string TrapHandle(string devName, byte[] serializedTrap, DateTime date)
        {
            return "ok";
        }
    }
}
