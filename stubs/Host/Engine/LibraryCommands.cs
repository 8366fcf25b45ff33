// Plain stand-in for the device-description engine: its library commands. Command 8 lists the DD
// files of the library folder (<manufacturer>/<device type>/<device rev><DD rev>.fm8|.fm6|.fms) as
// DDListStart, one DDListData a file ("M><manufacturer>,D><device>,R><device rev>,<kind>,<DD rev>")
// and DDListDone. Command 10 places the DD file named with SetStoragePath("$…") in the library:
// the file tells its device by the folders it sits in (<manufacturer>/<device type>/, as in the
// library), and the engine answers DDFileData with the path it belongs at; the app copies it there.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DaltaNor.HartEngine;

namespace Host
{
    public partial class MenuControl
    {
        private static readonly string[] DDKinds = { ".fm8", ".fm6", ".fms" };

        /// <summary>
        /// Command 8: the library's DD files, a manufacturer's together
        /// </summary>
        partial void ListLibrary()
        {
            Engine.Status(StatusTypes.DDListStart, string.Empty);
            foreach (string manufacturer in Folders(Engine.LibraryPath, 6))
            {
                foreach (string type in Folders(manufacturer, 4))
                {
                    foreach (string file in Directory.GetFiles(type).Where(IsDD).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string name = Path.GetFileNameWithoutExtension(file);
                        string deviceRev = name.Length >= 4 ? name.Substring(0, 2) : name;
                        string ddRev = name.Length >= 4 ? name.Substring(2, 2) : string.Empty;
                        Engine.Status(StatusTypes.DDListData, $"M>{ManufacturerName(Path.GetFileName(manufacturer))},D>Device {Path.GetFileName(type)},R>{deviceRev},{Path.GetExtension(file).Substring(1)},{ddRev}");
                    }
                }
            }
            Engine.Status(StatusTypes.DDListDone, string.Empty);
        }

        /// <summary>
        /// Command 10: where the chosen DD file belongs in the library
        /// </summary>
        partial void AddDDFile()
        {
            string file = Engine.UserDDFile;
            string typeFolder = Path.GetDirectoryName(file);
            string type = Path.GetFileName(typeFolder);
            string manufacturer = Path.GetFileName(Path.GetDirectoryName(typeFolder));
            if (!IsDD(file) || !IsHex(manufacturer, 6) || !IsHex(type, 4))
            {
                Engine.Status(StatusTypes.Status, "Not a DD file in a <manufacturer>/<device type> folder: " + Path.GetFileName(file));
                return;
            }
            Engine.Status(StatusTypes.DDFileData, Path.Combine(Engine.LibraryPath, manufacturer.ToLowerInvariant(), type.ToLowerInvariant(), Path.GetFileName(file)));
        }

        /// <summary>
        /// The folders of path named with so many hex digits, in order
        /// </summary>
        private static string[] Folders(string path, int digits)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return new string[0];
            return Directory.GetDirectories(path).Where(d => IsHex(Path.GetFileName(d), digits))
                .OrderBy(d => d, StringComparer.Ordinal).ToArray();
        }

        private static bool IsDD(string file)
        {
            return DDKinds.Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        private static bool IsHex(string name, int digits)
        {
            return name != null && name.Length == digits && int.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// The library holds no names: manufacturer 000000 is the HART standard, the others go by
        /// their id
        /// </summary>
        private static string ManufacturerName(string id)
        {
            return (id == "000000" ? "Standard" : "Manufacturer") + ", " + id;
        }
    }
}
