/*
 * Tests BusinessLayer end to end: listing entries from the uninstall registry key, uninstalling
 * through msiexec, cancelling, and comparing versions against an update file. The static
 * constructor points the Mono registry at a folder unique to this run, and each test that reads
 * the key first rewrites it with WriteEntries, so entries left by another test do not leak in.
 * Uninstall calls remove entries from that key through msiexec, which is why those tests list the
 * registry again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using BatchUninstaller.Business;
using BatchUninstaller.Business.EventArguments;
using BatchUninstaller.Business.Enumerables;
using Xunit;

namespace BatchUninstaller.Business.Tests
{
    /// <summary>
    /// Runs the jobs through BusinessLayer on a scratch Mono registry store, with the msiexec
    /// stand-in from stubs/ beside the tests.
    /// </summary>
    public class BusinessLayerTests
    {
        //  fields
        private const string _UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// A new GUID per process keeps separate test runs from sharing a registry store or icon
        /// files.
        /// </summary>
        private static readonly string _Folder = Path.Combine(Path.GetTempPath(), "BatchUninstallerTests-" + Guid.NewGuid().ToString("N"));

        //  constructors
        static BusinessLayerTests()
        {
            Directory.CreateDirectory(_Folder);
            // Set in the static constructor so it is in place before any test touches
            // Registry.LocalMachine.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_Folder, "registry"));
        }

        //  methods
        private static BusinessLayer NewBusinessLayer()
        {
            // No update file lies there, so the update check ends without an event.
            return new BusinessLayer(new Uri(Path.Combine(_Folder, "none.xml")).AbsoluteUri, "BatchUninstaller", new Version(1, 0), UninstallUserInteractionMode.Silent);
        }

        /// <summary>
        /// Each array holds a subkey name followed by name and value pairs, so it must have odd
        /// length; for example, a subkey name, "DisplayName", "A" creates that subkey with
        /// DisplayName set to the string A.
        /// </summary>
        private static void WriteEntries(params string[][] aEntries)
        {
            // Passing false means an absent key raises no error; removing it first leaves only the
            // entries given here.
            Registry.LocalMachine.DeleteSubKeyTree(_UninstallKey, false);
            using (RegistryKey _RegistryKey = Registry.LocalMachine.CreateSubKey(_UninstallKey))
            {
                foreach (string[] _Entry in aEntries)
                {
                    using (RegistryKey _RegistrySubKey = _RegistryKey.CreateSubKey(_Entry[0]))
                    {
                        for (int _Index = 1; _Index < _Entry.Length; _Index += 2)
                        {
                            _RegistrySubKey.SetValue(_Entry[_Index], _Entry[_Index + 1]);
                        }
                    }
                }
            }
        }

        [Fact]
        public void ListsProductsWithTheirValuesAndLeavesOutOthers()
        {
            string _IconPath = Path.Combine(_Folder, "icon.png");
            // A 3 by 2 image lets the assertion on DisplayIcon.Size show the file was really
            // loaded.
            using (Bitmap _Bitmap = new Bitmap(3, 2))
            {
                _Bitmap.Save(_IconPath, ImageFormat.Png);
            }
            // Besides Full and Plain, the test expects these to be left out: a key name with a
            // suffix after the GUID, one not shaped as a GUID, and one with no DisplayName.
            WriteEntries(
                new[] { "{11111111-1111-1111-1111-111111111111}", "DisplayName", "Full", "DisplayVersion", "1.2", "Publisher", "Maker", "InstallDate", "20120315", "DisplayIcon", _IconPath, "InstallLocation", @"C:\Full", "UninstallString", "MsiExec.exe /X{11111111-1111-1111-1111-111111111111}" },
                new[] { "{22222222-2222-2222-2222-222222222222}", "DisplayName", "Plain", "InstallDate", "2012", "DisplayIcon", Path.Combine(_Folder, "missing.ico") },
                new[] { "{22222222-2222-2222-2222-222222222222}.KB1", "DisplayName", "Update" },
                new[] { "NotAProductCode", "DisplayName", "Wizard" },
                new[] { "{33333333-3333-3333-3333-333333333333}", "DisplayVersion", "1.0" });

            // Sorted by name because the assertions below do not rely on the order in which the
            // registry lists subkeys.
            List<InstalledProgramInfo> _List = NewBusinessLayer().GetInstalledProgramInfoList().OrderBy(aItem => aItem.DisplayName).ToList();

            Assert.Equal(new[] { "Full", "Plain" }, _List.Select(aItem => aItem.DisplayName));
            InstalledProgramInfo _Full = _List[0];
            // A key named by a GUID is listed as ProductID, and the interaction mode comes from
            // the constructor argument.
            Assert.Equal(UninstallMode.ProductID, _Full.UninstallMode);
            Assert.Equal(UninstallUserInteractionMode.Silent, _Full.UninstallUserInteractionMode);
            Assert.Equal(new Guid("11111111-1111-1111-1111-111111111111"), _Full.IdentifyingNumber);
            Assert.Equal(new[] { "1.2", "Maker", @"C:\Full", "MsiExec.exe /X{11111111-1111-1111-1111-111111111111}" }, new[] { _Full.DisplayVersion, _Full.Publisher, _Full.InstallLocation, _Full.UninstallString });
            // The eight-digit string is read as year, month and day.
            Assert.Equal(new DateTime(2012, 3, 15), _Full.InstallDate);
            Assert.Equal(new Size(3, 2), _Full.DisplayIcon.Size);
            // A four-digit InstallDate cannot be read and yields DateTime.MinValue, and a missing
            // icon file yields null rather than an exception.
            Assert.Equal(DateTime.MinValue, _List[1].InstallDate);
            Assert.Null(_List[1].DisplayIcon);
        }

        [Fact]
        public void UninstallsThroughMsiexecReportingEachStageAndFailures()
        {
            WriteEntries(new[] { "{AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA}", "DisplayName", "A" }, new[] { "{BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB}", "DisplayName", "B" });
            BusinessLayer _BusinessLayer = NewBusinessLayer();
            List<InstalledProgramInfo> _List = _BusinessLayer.GetInstalledProgramInfoList().OrderBy(aItem => aItem.DisplayName).ToList();
            // Changed to Wizard to show this interaction mode is still accepted: B completes like
            // A.
            _List[1].UninstallUserInteractionMode = UninstallUserInteractionMode.Wizard;
            // A random product code has no registry entry, so msiexec exits 1605 and the item
            // fails.
            _List.Add(new InstalledProgramInfo(UninstallMode.ProductID, UninstallUserInteractionMode.Silent, Guid.NewGuid(), "Missing", null, null, null, DateTime.MinValue, null, null));
            List<string> _Events = new List<string>();
            _BusinessLayer.OnUninstallProcessStateUpdate += (sender, e) => _Events.Add(e.CurrentProgramName + " " + e.UninstallProgress + " " + e.Completed + " " + e.WorklistCurrentItem + "/" + e.WorklistNumItems + " " + e.FailedAttempts);

            List<FailedAttempt> _FailedAttempts = _BusinessLayer.Uninstall(_List);

            // Each item reports Start then Completed or Failed; WorklistCurrentItem counts from 1,
            // Completed is true only on success, and FailedAttempts rises to 1 on the missing
            // item.
            Assert.Equal(new[] { "A Start False 1/3 0", "A Completed True 1/3 0", "B Start False 2/3 0", "B Completed True 2/3 0", "Missing Start False 3/3 0", "Missing Failed False 3/3 1" }, _Events);
            Assert.Equal("Missing", _FailedAttempts.Single().ProgramName);
            // Empty because msiexec deleted both entries, and the busy flag is cleared once
            // Uninstall returns.
            Assert.Empty(_BusinessLayer.GetInstalledProgramInfoList());
            Assert.False(_BusinessLayer.UninstallProcessBussy);
        }

        [Fact]
        public void UninstallSkipsWizardEntriesAndRejectsUnknownInteractionMode()
        {
            BusinessLayer _BusinessLayer = NewBusinessLayer();
            List<UninstallProgress> _Events = new List<UninstallProgress>();
            _BusinessLayer.OnUninstallProcessStateUpdate += (sender, e) => _Events.Add(e.UninstallProgress);

            // An item whose UninstallMode is Wizard gets a Start event but is neither run nor
            // returned as a failure.
            Assert.Empty(_BusinessLayer.Uninstall(new List<InstalledProgramInfo> { new InstalledProgramInfo(UninstallMode.Wizard, UninstallUserInteractionMode.Silent, Guid.Empty, "Wizard", null, null, null, DateTime.MinValue, null, null) }));
            Assert.Equal(UninstallProgress.Start, _Events.Single());

            Exception _Exception = Assert.Throws<Exception>(() => _BusinessLayer.Uninstall(new List<InstalledProgramInfo> { new InstalledProgramInfo(UninstallMode.ProductID, UninstallUserInteractionMode.None, Guid.NewGuid(), "None", null, null, null, DateTime.MinValue, null, null) }));
            Assert.Equal("Unsupported uninstall user interaction mode", _Exception.Message);
            // The busy flag is cleared even though Uninstall ended by throwing.
            Assert.False(_BusinessLayer.UninstallProcessBussy);
        }

        [Fact]
        public void CancelKillsTheRunningInstallerAndStartsNoFurtherItem()
        {
            WriteEntries(new[] { "{AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA}", "DisplayName", "A" }, new[] { "{BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB}", "DisplayName", "B" });
            BusinessLayer _BusinessLayer = NewBusinessLayer();
            List<InstalledProgramInfo> _List = _BusinessLayer.GetInstalledProgramInfoList().OrderBy(aItem => aItem.DisplayName).ToList();
            List<UninstallProcessStateUpdateEventArgument> _Events = new List<UninstallProcessStateUpdateEventArgument>();
            _BusinessLayer.OnUninstallProcessStateUpdate += (sender, e) =>
            {
                _Events.Add(e);
                // Cancel is requested from the first event, while A is being uninstalled.
                _BusinessLayer.Cancel();
            };

            List<FailedAttempt> _FailedAttempts = _BusinessLayer.Uninstall(_List);

            // A ends as Failed with Canceled set and counts as a failed attempt, while B gets no
            // event and stays in the registry.
            Assert.Equal(new[] { "A Start", "A Failed" }, _Events.Select(e => e.CurrentProgramName + " " + e.UninstallProgress));
            Assert.True(_Events[1].Canceled);
            Assert.Equal("A", _FailedAttempts.Single().ProgramName);
            Assert.Contains("B", _BusinessLayer.GetInstalledProgramInfoList().Select(aItem => aItem.DisplayName));
        }

        [Fact]
        public void ReportsWhetherTheUpdateFileListsANewerVersion()
        {
            // Served from here and answered only once the handler is attached, since the check
            // starts while BusinessLayer is built.
            byte[] _UpdateFile = Encoding.UTF8.GetBytes("<updateinfo applicationname=\"BatchUninstaller\"><version>1.2.0</version><releasedate>2026-12-01</releasedate><updateurl>http://example.org/1.2.0.zip</updateurl></updateinfo>");
            HttpListener _HttpListener = new HttpListener();
            _HttpListener.Prefixes.Add("http://127.0.0.1:18731/");
            _HttpListener.Start();
            // Version 1.1.5 is below the listed 1.2.0, so HasNewVersion is true; an equal version
            // gives false, yet NewVersion and DownloadUrl are reported either way.
            foreach (Version _MainProgramVersion in new[] { new Version(1, 1, 5), new Version(1, 2, 0) })
            {
                NewVersionCheckedEventArgument _Result = null;
                ManualResetEvent _Checked = new ManualResetEvent(false);
                new BusinessLayer("http://127.0.0.1:18731/updateinfo.xml", "BatchUninstaller", _MainProgramVersion, UninstallUserInteractionMode.Silent).OnNewVersionChecked += (sender, e) =>
                {
                    _Result = e;
                    _Checked.Set();
                };
                // GetContext blocks until this BusinessLayer's request arrives, so each loop pass
                // serves exactly one check.
                HttpListenerResponse _Response = _HttpListener.GetContext().Response;
                _Response.OutputStream.Write(_UpdateFile, 0, _UpdateFile.Length);
                _Response.Close();

                // Fails the test if no event is raised within ten seconds instead of hanging.
                Assert.True(_Checked.WaitOne(10000));
                Assert.Equal(_MainProgramVersion < new Version(1, 2, 0), _Result.HasNewVersion);
                Assert.Equal("1.2.0", _Result.NewVersion);
                Assert.Equal("http://example.org/1.2.0.zip", _Result.DownloadUrl);
            }
            _HttpListener.Stop();
        }
    }
}
