/*
 * Turns a zip or .exe the tech picked into a verified copy of the program at a fixed ".new" path
 * beside the running executable. Unpack rejects missing files and the running copy, clears any
 * earlier ".new", then either extracts the one LanraTec.exe entry from a zip or copies the .exe.
 * CheckExe then reads that copy's assembly and version data. If the check fails, the copy is
 * deleted so no unverified file is left at the ".new" path. Every failure is reported as an
 * Exception whose message is worded for the tech.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace LanraTec
{
    public static class ManualUpdate
    {
        private const long MaxExe = 52428800L; // 50 MB

        // Confirms a file is really a LanraTec program: its assembly name
        // must be LanraTec and its product "LanraTec".
        public static string CheckExe(string path)
        {
            AssemblyName name;
            try
            {
                // Files that aren't .NET assemblies throw here, and that becomes the same "isn't a
                // LanraTec program" message.
                name = AssemblyName.GetAssemblyName(path);
            }
            catch
            {
                throw new Exception("The file inside isn't a LanraTec program.");
            }
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (name.Name != "LanraTec" || info.ProductName != "LanraTec")
                throw new Exception("The file inside isn't a LanraTec program.");
            return new Version(info.FileVersion).ToString(3);
        }

        // Takes the file the tech picked (the zip or the .exe) and puts a checked
        // copy of the program at Program.ExePath + ".new", ready to swap in.
        public static string Unpack(string picked, out string version)
        {
            if (!File.Exists(picked))
                throw new Exception("That file doesn't exist.");
            // Paths are compared in full form and ignoring case, so a relative path to the running
            // program is still caught.
            if (string.Equals(Path.GetFullPath(picked), Path.GetFullPath(Program.ExePath), StringComparison.OrdinalIgnoreCase))
                throw new Exception("That's the copy that's running now. Pick the update zip.");
            string dest = Program.ExePath + ".new";
            // This removes a leftover ".new" so an earlier file can't pass the check.
            if (File.Exists(dest))
                File.Delete(dest);
            if (picked.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipArchive zip;
                try
                {
                    zip = ZipFile.OpenRead(picked);
                }
                catch
                {
                    throw new Exception("That zip can't be opened. It may be damaged; copy it again.");
                }
                using (zip)
                {
                    // Matching on Name finds the exe in any folder inside the zip.
                    var hits = zip.Entries.Where(e => string.Equals(e.Name, "LanraTec.exe", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (hits.Count == 0)
                        throw new Exception("That zip doesn't have LanraTec.exe in it. Use the LanraTec update zip from the office.");
                    if (hits.Count > 1)
                        throw new Exception("That zip has more than one LanraTec.exe in it.");
                    // Length is the uncompressed size, checked before anything is written.
                    if (hits[0].Length > MaxExe)
                        throw new Exception("The program in that zip is too big to be LanraTec.");
                    hits[0].ExtractToFile(dest, true);
                }
            }
            else if (picked.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                if (new FileInfo(picked).Length > MaxExe)
                    throw new Exception("That file is too big to be LanraTec.");
                File.Copy(picked, dest, true);
            }
            else
            {
                throw new Exception("Pick the LanraTec update zip.");
            }
            try
            {
                version = CheckExe(dest);
            }
            catch
            {
                // The failed copy is deleted; a second failure while deleting is ignored so the
                // original error is the one rethrown.
                try { File.Delete(dest); }
                catch { }
                throw;
            }
            return dest;
        }
    }
}
