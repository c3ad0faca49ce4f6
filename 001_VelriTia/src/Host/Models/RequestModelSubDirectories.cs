/*
 * Supplies folder listings for a directory browser. The directory request value picks a folder,
 * and GetSubDirectories returns its child folders that are not hidden. When no folder is picked,
 * or the path climbs above a drive root, it returns a root list instead: Desktop, Documents and
 * every drive. Each entry is flattened into a serializable Dir with a name, full path and type.
 */
using TalleZo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;

namespace VelriTia.Host.Models
{
    public class RequestModelSubDirectories : RequestModel
    {
        public RequestModelSubDirectories(HttpListenerRequest req) : base(req, false) { }

        public string Directory
        {
            get
            {
                return GetValue("directory");
            }
        }

        /// <summary>
        /// Holds the cached DirectoryInfo, rebuilt only when the requested path differs from the
        /// cached full name, compared case-insensitively.
        /// </summary>
        DirectoryInfo _current;
        public DirectoryInfo CurrentDirectory
        {
            get
            {
                var p = Directory;
                // A blank path or the literal \.. selects the root list.
                if (string.IsNullOrWhiteSpace(p) || p == @"\..")
                    return null;

                if (_current == null || !_current.FullName.Equals(p, StringComparison.InvariantCultureIgnoreCase))
                {
                    _current = new DirectoryInfo(p);
                    // For example, C:\\.. collapses to C:\.. and resolves to C:\, which has no
                    // parent, so it also falls back to the root list.
                    if (p?.Replace(@"\\", @"\").EndsWith(@":\..") == true && _current.Parent == null)
                        return null;
                }
                return _current;
            }
        }

        public Dir[] GetSubDirectories()
        {
            // Environment.SpecialFolder.Personal is the user's Documents folder.
            if (CurrentDirectory == null)
            {
                var list = new List<Dir>();
                list.AddRange(new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.Personal }.Select(x => new Dir(new DirectoryInfo(Environment.GetFolderPath(x)))));
                list.AddRange(DriveInfo.GetDrives().Select(x => new Dir(x)).ToArray());
                return list.ToArray();
            }
            else
            {
                // Only the Hidden flag is filtered on, so folders marked System but not Hidden
                // still appear.
                return CurrentDirectory.GetDirectories().Where(x => x.Attributes.HasFlag(FileAttributes.Hidden) == false).Select(x => new Dir(x)).ToArray();
            }
        }

        [Serializable]
        [Obfuscation(Exclude = false, Feature = "-rename")]
        public class Dir
        {
            /// <summary>
            /// The parameterless constructor lets serializers create instances.
            /// </summary>
            public Dir()
            {

            }

            public Dir(DirectoryInfo di)
            {
                this.Name = di.Name;
                this.FullName = di.FullName;
                this.Type = "Directory";
            }

            public Dir(DriveInfo di)
            {
                // For drives, FullName is the drive name, e.g. C:\, and Type is the drive type
                // name such as Fixed or Removable.
                this.Name = di.Name;
                this.FullName = di.Name;
                this.Type = di.DriveType.ToString();
            }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public string Name { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public string FullName { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public string Type { get; set; }

        }
    }
}
