/*
 * Reads the terminal request value as an index and resolves the matching Terminal; a missing or
 * non-numeric value gives index -1.
 */
using System.IO;
using System.Net;
using TalleZo;

namespace VelriTia.Host.Models
{
    public class RequestModelTerminal : RequestModel
    {
        protected long terminalIndex = -1;

        public RequestModelTerminal(HttpListenerRequest req) : base(req, false)
        {
        }

        public RequestModelTerminal(HttpListenerRequest req, MemoryStream inputStream)
            : base(req, inputStream, false)
        {
        }

        public long TerminalIndex
        {
            get
            {
                // On a failed parse, TryParse writes 0 into terminalIndex, so the field holds 0
                // while the getter returns -1.
                if (long.TryParse(GetValue("terminal"), out terminalIndex))
                    return terminalIndex;
                return -1;
            }
        }

        public Terminal Terminal
        {
            get
            {
                // Each read does a new lookup, so callers should keep a local copy instead of
                // reading the property repeatedly.
                return Terminal.GetTerminalByIndex(TerminalIndex, false);
            }
        }
    }
}
