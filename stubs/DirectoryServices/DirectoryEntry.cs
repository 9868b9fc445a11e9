// Stand-in for the WinNT provider of System.DirectoryServices (Mono has the LDAP provider only):
// the computer "WinNT://<host>,Computer" has one account, its first, the built-in administrator
// (relative id 500) of the machine's domain, whose SID is made from /etc/machine-id. On
// non-Windows the build step tools/RetargetEventing points the references of DormeRo.Shared to
// DirectoryEntry and DirectoryEntries at this assembly.
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        readonly string _path;
        readonly SecurityIdentifier _sid;

        public DirectoryEntry(string path)
        {
            _path = path;
        }

        DirectoryEntry(string path, SecurityIdentifier sid)
        {
            _path = path;
            _sid = sid;
        }

        /// <summary>A computer's accounts.</summary>
        public DirectoryEntries Children
        {
            get
            {
                if (!_path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase) || !_path.EndsWith(",Computer", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Not a computer of the WinNT provider: " + _path);
                string computer = _path.Substring(0, _path.Length - ",Computer".Length);
                return new DirectoryEntries(new DirectoryEntry(computer + "/Administrator", new SecurityIdentifier(MachineSid() + "-500")));
            }
        }

        /// <summary>An account's objectSID, in its binary form.</summary>
        public object InvokeGet(string propertyName)
        {
            if (_sid == null || !string.Equals(propertyName, "objectSID", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("No property " + propertyName + " on " + _path);
            var bytes = new byte[_sid.BinaryLength];
            _sid.GetBinaryForm(bytes, 0);
            return bytes;
        }

        /// <summary>S-1-5-21 and three sub-authorities, the first 12 bytes of the machine id.</summary>
        static string MachineSid()
        {
            string id = File.ReadAllText("/etc/machine-id").Trim();
            return "S-1-5-21-" + string.Join("-", Enumerable.Range(0, 3).Select(i => Convert.ToUInt32(id.Substring(i * 8, 8), 16)));
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry[] _entries;

        internal DirectoryEntries(params DirectoryEntry[] entries)
        {
            _entries = entries;
        }

        public IEnumerator GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
    }
}
