/*
 * Runs the whole job from the command line: builds a BusinessLayer from the update URL in the
 * first argument, a program name and this assembly's version, prints the installed products,
 * uninstalls those whose product codes follow, prints the list again and reports the update check.
 * The version-check handler and the end of Main share a ManualResetEvent, so Main can wait for
 * that result after the uninstall work. Progress and Ctrl+C handlers are attached only when a
 * product code was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BatchUninstaller.Business;
using BatchUninstaller.Business.Enumerables;

namespace BatchUninstaller.Example
{
    /// <summary>
    /// Does a caller's part: lists the installed products, uninstalls those named by product code,
    /// lists them again and prints the result of the update check.
    /// Usage: BatchUninstaller.Example.exe update-url [product-code ...]
    /// </summary>
    public class Program
    {
        public static void Main(string[] aArgs)
        {
            ManualResetEvent _VersionChecked = new ManualResetEvent(false);
            BusinessLayer _BusinessLayer = new BusinessLayer(aArgs[0], "BatchUninstaller", Assembly.GetExecutingAssembly().GetName().Version, UninstallUserInteractionMode.Silent);
            _BusinessLayer.OnNewVersionChecked += (sender, e) =>
            {
                Console.WriteLine(e.HasNewVersion ? "New version " + e.NewVersion + " at " + e.DownloadUrl : "Up to date; the update file lists " + e.NewVersion);
                _VersionChecked.Set();
            };

            List<InstalledProgramInfo> _List = PrintList(_BusinessLayer);
            // Each argument after the first must parse as a GUID, or Guid.Parse throws
            // FormatException before anything is uninstalled.
            List<Guid> _ProductCodes = aArgs.Skip(1).Select(Guid.Parse).ToList();
            if (_ProductCodes.Count > 0)
            {
                _BusinessLayer.OnUninstallProcessStateUpdate += (sender, e) =>
                {
                    Console.WriteLine(e.CurrentProgramName + ": " + e.UninstallProgress + ", item " + e.WorklistCurrentItem + " of " + e.WorklistNumItems + ", failures " + e.FailedAttempts + (e.Canceled ? ", canceled" : ""));
                };
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Setting Cancel keeps the process alive, so Uninstall can stop and still
                    // return its failures to the loop below.
                    e.Cancel = true;
                    _BusinessLayer.Cancel();
                };
                // Only codes found in the first listing are passed on; a code with no installed
                // entry is dropped without a message.
                foreach (FailedAttempt _FailedAttempt in _BusinessLayer.Uninstall(_List.Where(aItem => _ProductCodes.Contains(aItem.IdentifyingNumber)).ToList()))
                {
                    Console.WriteLine("Failed: " + _FailedAttempt.ProgramName);
                }
                PrintList(_BusinessLayer);
            }

            // Waits at most five seconds for the handler above; if it never set the event, this
            // line is printed instead.
            if (!_VersionChecked.WaitOne(5000))
            {
                Console.WriteLine("No update check result");
            }
        }

        private static List<InstalledProgramInfo> PrintList(BusinessLayer aBusinessLayer)
        {
            List<InstalledProgramInfo> _List = aBusinessLayer.GetInstalledProgramInfoList();
            Console.WriteLine(_List.Count + " products:");
            foreach (InstalledProgramInfo _Item in _List)
            {
                Console.WriteLine("  {0:B}  {1}  {2}  {3}  {4:yyyy-MM-dd}{5}", _Item.IdentifyingNumber, _Item.DisplayName, _Item.DisplayVersion, _Item.Publisher, _Item.InstallDate, _Item.DisplayIcon == null ? "" : "  icon " + _Item.DisplayIcon.Width + "x" + _Item.DisplayIcon.Height);
            }
            return _List;
        }
    }
}
