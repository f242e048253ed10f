/*
 * Holds two OID sets, status and log, each converted once by its setter, and walks the chosen set
 * against a given IP. Calling a getter before its setter has received a non-empty list throws. An
 * empty list is ignored and leaves any earlier set and flag unchanged.
 */
using System;
using System.Collections.Generic;
using Lextm.SharpSnmpLib;

namespace SCS_350_snmp
{
    class SnmpWorker
    {
        private List<ObjectIdentifier> _statusParams;
        private bool _statusOidsInit;

        private List<ObjectIdentifier> _logParams;
        private bool _logOidsInit;

        public void SetStatusOids(List<string> statusOids)
        {
            if (statusOids.Count < 1)
                return;
            _statusParams = SnmpHelper.PrepairForVars(statusOids);
            _statusOidsInit = true;
        }

        public void SetLogOids(List<string> logOids)
        {
            if (logOids.Count < 1)
                return;
            _logParams = SnmpHelper.PrepairForVars(logOids);
            _logOidsInit = true;
        }

        public List<Variable>[] GetStatusVariables(string ip)
        {
            // The flag becomes true only after a non-empty list was stored.
            if (!_statusOidsInit)
                throw new Exception("Status OIDs not set.");
            return SnmpHelper.Walk(ip, _statusParams);
        }

        public List<Variable>[] GetLogVariables(string ip)
        {
            if (!_logOidsInit)
                throw new Exception("Status OIDs not set.");
            return SnmpHelper.Walk(ip, _logParams);
        }
    }
}
