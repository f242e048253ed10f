namespace SCS_350_snmp
{
    /// <summary>
    /// A walked variable whose value is not the normal "1", with its description from the MIB.
    /// </summary>
    class VariableWithError
    {
        public string Oid { get; set; }
        public string Data { get; set; }
        public string OidTail { get; set; }
        public string Info { get; set; }

        /// <summary>
        /// The text after "Alarm:": description, row and value.
        /// </summary>
        public override string ToString()
        {
            return Info + " [" + OidTail + "]: " + Data;
        }
    }
}
