using System.IO;
using System.Text;

namespace SCS_350_snmp
{
    /// <summary>
    /// Reads object descriptions from a MIB module (.my) in which each object is preceded by a
    /// comment line "-- " plus its OID without the leading dot.
    /// </summary>
    class MibMyReader
    {
        private readonly StreamReader _reader;

        public MibMyReader(string path)
        {
            _reader = new StreamReader(path, Encoding.Default);
        }

        /// <summary>
        /// Returns the text of the DESCRIPTION clause of the object that follows the line equal to
        /// key, or an empty text when the key is not in the file.
        /// </summary>
        public string FindDescription(string key)
        {
            string line;
            while ((line = _reader.ReadLine()) != null && line.Trim() != key)
            {
            }
            while (line != null && !line.TrimStart().StartsWith("DESCRIPTION"))
                line = _reader.ReadLine();
            if (line == null)
                return "";
            // The text runs from the first quote to the next one, across lines if it is long.
            var text = new StringBuilder(line.Substring(line.IndexOf('"') + 1));
            while (text.ToString().IndexOf('"') < 0 && (line = _reader.ReadLine()) != null)
                text.Append(' ').Append(line.Trim());
            var description = text.ToString();
            return description.Substring(0, description.IndexOf('"')).Trim();
        }

        public void CloseStream()
        {
            _reader.Close();
        }
    }
}
