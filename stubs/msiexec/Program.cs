//  Stand-in for Windows Installer's msiexec.exe, which cannot run here: "msiexec /uninstall {GUID} [/quiet] /norestart"
//  deletes that product's entry from the uninstall registry key and exits 0; a product code with no entry exits 1605.
using Microsoft.Win32;

namespace BatchUninstaller.Stubs
{
    public class Program
    {
        public static int Main(string[] aArgs)
        {
            using (RegistryKey _RegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
            {
                if (aArgs.Length < 2 || aArgs[0] != "/uninstall" || _RegistryKey == null || _RegistryKey.OpenSubKey(aArgs[1]) == null)
                {
                    return 1605;
                }
                _RegistryKey.DeleteSubKeyTree(aArgs[1]);
            }
            return 0;
        }
    }
}
