/*
 * Runs SNMP v1 walks against UDP port 161, using a community string and timeout shared by all
 * callers. The result holds one variable list per requested subtree root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace SCS_350_snmp
{
    class SnmpHelper
    {
        public static int TimeOut { get; set; }
        public static string Community { get; set; }

        static SnmpHelper()
        {
            Community = "public";
            // Passed to Messenger.Walk as its timeout in milliseconds.
            TimeOut = 3000;
        }

        /// <summary>
        /// vars[i] matches the i-th root. On a timeout the loop stops and vars[0] is overwritten
        /// with a single ".1.3" marker variable, and the entries not yet filled stay null.
        /// IPAddress.Parse throws if ip is not a literal address.
        /// </summary>
        public static List<Variable>[] Walk(string ip, List<ObjectIdentifier> Params, WalkMode walkMode = WalkMode.WithinSubtree)
        {
            var vars = new List<Variable>[Params.Count()];
            var ipEndPoint = new IPEndPoint(IPAddress.Parse(ip), 161);
            var i = 0;
            foreach (var param in Params)
            {
                var list = new List<Variable>();
                try
                {
                    Messenger.Walk(VersionCode.V1, ipEndPoint, new OctetString(Community), param, list, TimeOut, walkMode);
                    vars[i++] = list;
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    vars[0] = new List<Variable> { new Variable(new ObjectIdentifier(".1.3")) };
                    break;
                }

            }
            return vars;
        }

        /// <summary>
        /// Keeps the input order, so walk results line up with the original strings.
        /// </summary>
        public static List<ObjectIdentifier> PrepairForVars(List<string> oids)
        {
            var oidsAsObj = new List<ObjectIdentifier>(oids.Count);
            oidsAsObj.AddRange(oids.Select(oid => new ObjectIdentifier(oid)));

            return oidsAsObj;
        }
    }
}
