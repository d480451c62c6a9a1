using System.Diagnostics;
using System.IO;

namespace LanraTec
{
    /// <summary>Puts a checked update in place of the running program and starts it.</summary>
    public static class Updater
    {
        // Windows lets a running exe be renamed but not overwritten, so the running file is moved
        // aside to ExePath + ".old" first. The caller exits right after.
        public static void Swap(string exe, string ver)
        {
            string running = Program.ExePath, old = running + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(running, old);
            File.Move(exe, running);
            Session.WriteLog("swapped in version " + ver + ", starting it");
            Process.Start(running);
        }
    }
}
