/*
 * Lists the MSI products recorded under the machine-wide Uninstall registry key and removes a
 * chosen list of them one at a time with msiexec. GetInstalledProgramInfoList builds
 * InstalledProgramInfo records, and the caller passes some of them back to Uninstall. Uninstall
 * blocks while it works, raising OnUninstallProcessStateUpdate at the start and end of each item
 * and returning the failures. Cancel sets a volatile flag that the running loop polls, so it has
 * to be called from another thread or from an event handler. The constructor also starts an
 * asynchronous update check and relays its result through OnNewVersionChecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using BatchUninstaller.Business.EventArguments;
using BatchUninstaller.Business.Enumerables;
using System.IO;
using System.Drawing;
using System.Globalization;

namespace BatchUninstaller.Business
{
    public class BusinessLayer
    {
        //  fields
        #region fields

        private bool _UninstallProcessBussy;
        /// <summary>
        /// Volatile so that the polling loop in Uninstall reads a fresh value when Cancel sets the
        /// flag from another thread.
        /// </summary>
        private volatile bool _Canceled;

        private bool _CheckVersionSucceed;

        /// <summary>
        /// Item count and 1-based current position of the running Uninstall call, both reset at its
        /// start and copied into state-update events.
        /// </summary>
        private int _WorklistNumItems;
        private int _WorklistCurrentItem;

        /// <summary>
        /// Running count of failed items in the current Uninstall call; Uninstall's local list of
        /// the same name shadows it, so the code reaches this field as this._FailedAttempts.
        /// </summary>
        private int _FailedAttempts;

        private string _TempFilePrefix;

        private string _CheckNewVersionUrl;
        private string _CheckNewVersionApplicationName;

        /// <summary>
        /// Created and started in the constructor; its result reaches this class only through
        /// NewVersionChecker_OnNewVersionChecked.
        /// </summary>
        private NewVersionChecker _NewVersionChecker;
        private Version _MainProgramVersion;

        #endregion

        //  events
        #region events

        private event EventHandler<UninstallProcessStateUpdateEventArgument> _OnUninstallProcessStateUpdate;
        private event EventHandler<NewVersionCheckedEventArgument> _OnNewVersionChecked;

        #endregion

        //  fields
        #region fields

        private UninstallUserInteractionMode _DefaultUninstallUserInteractionMode = UninstallUserInteractionMode.Silent;

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; every read in GetInstalledProgramInfoList opens this key
        /// or one of its subkeys.
        /// </summary>
        private string _ProgramListRegistryAddress = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        #endregion

        //  constructors
        #region constructors

        public BusinessLayer(string aCheckNewVersionUrl, string aCheckNewVersionApplicationName, Version aMainProgramVersion, UninstallUserInteractionMode aDefaultUninstallUserInteractionMode)
        {
            // The version-check settings are kept only to build the checker below.
            _CheckNewVersionUrl = aCheckNewVersionUrl;
            _CheckNewVersionApplicationName = aCheckNewVersionApplicationName;
            _MainProgramVersion = aMainProgramVersion;

            _DefaultUninstallUserInteractionMode = aDefaultUninstallUserInteractionMode;

            _UninstallProcessBussy = false;

            // The handler is attached before DoCheck starts the download, so the result can be
            // relayed to handlers on this class that are added any time before the download
            // completes.
            _NewVersionChecker = new NewVersionChecker(_CheckNewVersionUrl, _CheckNewVersionApplicationName, _MainProgramVersion);
            _NewVersionChecker.OnNewVersionChecked += NewVersionChecker_OnNewVersionChecked;
            _NewVersionChecker.DoCheck();
        }

        #endregion

        //  properties
        #region properties

        public bool UninstallProcessBussy
        {
            get
            {
                // True only while Uninstall runs; the finally block clears it even when Uninstall
                // ends with an exception.
                return _UninstallProcessBussy;
            }
        }

        #endregion

        //  methods
        #region methods

        public List<InstalledProgramInfo> GetInstalledProgramInfoList()
        {
            // Each subkey of the Uninstall key is read once, but only entries that are a bare GUID
            // and have a DisplayName are returned, each with the constructor's default interaction
            // mode.
            List<InstalledProgramInfo> _List = new List<InstalledProgramInfo>();

            RegistryKey _RegistryKey = Registry.LocalMachine.OpenSubKey(_ProgramListRegistryAddress);
            foreach (String _SubKeyName in _RegistryKey.GetSubKeyNames())
            {
                UninstallMode _UninstallMode;
                RegistryKey _RegistrySubKey;
                Guid _IdentifyingNumber;
                // Starts as the full subkey name, so the comparison below can tell whether
                // trimming changed it.
                String _ProductCode = _SubKeyName;
                // A braced GUID is 38 characters, for example
                // "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}"; any suffix after it is cut off before
                // parsing, but such a name is an update's or another installer's entry, not the
                // product's own.
                if (_ProductCode.Length > 38)
                {
                    _ProductCode = _ProductCode.Substring(0, 38);
                }
                // Only a subkey name that is a GUID alone can be passed to msiexec as a product
                // code; all others are marked Wizard.
                if (Guid.TryParse(_ProductCode, out _IdentifyingNumber) && _ProductCode == _SubKeyName)
                {
                    _UninstallMode = UninstallMode.ProductID;
                }
                else
                {
                    _UninstallMode = UninstallMode.Wizard;
                }
                // Each subkey is opened read-only by its full path and closed once its values are
                // read.
                _RegistrySubKey = Registry.LocalMachine.OpenSubKey(_ProgramListRegistryAddress + @"\" + _SubKeyName);
                // A missing value comes back as null, and the cast keeps it null.
                String _DisplayName = (String)_RegistrySubKey.GetValue("DisplayName");
                String _DisplayVersion = (String)_RegistrySubKey.GetValue("DisplayVersion");
                String _DisplayIconPath = (String)_RegistrySubKey.GetValue("DisplayIcon");
                Bitmap _DisplayIcon = null;
                // Only a path naming an existing file is loaded; if Bitmap cannot read that file,
                // the icon stays null.
                if (_DisplayIconPath != null && File.Exists(_DisplayIconPath))
                {
                    try
                    {
                        _DisplayIcon = new Bitmap(_DisplayIconPath);
                    }
                    catch
                    {
                        //  retain _DisplayIcon as null in case of exception during conversion.
                    }
                }
                else
                {
                    //  retain _DisplayIcon as null if _DisplayIconPath is null or file at path does not exist.
                    _DisplayIcon = null;
                }
                String _Publisher = (String)_RegistrySubKey.GetValue("Publisher");
                DateTime _InstallDate;
                String _InstallDateAsString = (String)_RegistrySubKey.GetValue("InstallDate");
                // InstallDate is read as yyyyMMdd, so "20120315" becomes 15 March 2012.
                if (_InstallDateAsString == null || !DateTime.TryParseExact(_InstallDateAsString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _InstallDate))
                {
                    //  retain _InstallDate as DateTime.MinValue if _InstallDateAsString is null or not a yyyyMMdd date.
                    _InstallDate = DateTime.MinValue;
                }
                String _InstallLocation = (String)_RegistrySubKey.GetValue("InstallLocation");
                String _UninstallString = (String)_RegistrySubKey.GetValue("UninstallString");
                _RegistrySubKey.Close();
                // Wizard-mode entries are built but dropped here, so every returned item has
                // ProductID mode; for example "{…GUID…}.suffix" is trimmed to a GUID that parses
                // but differs from the name, so it becomes Wizard and is skipped.
                if (_DisplayName != null && _UninstallMode == UninstallMode.ProductID)
                {
                    // _IdentifyingNumber holds the parsed product code here, because ProductID
                    // mode is chosen only when TryParse succeeds.
                    InstalledProgramInfo _InstalledProgramInfo = new InstalledProgramInfo(_UninstallMode, _DefaultUninstallUserInteractionMode, _IdentifyingNumber, _DisplayName, _DisplayVersion, _DisplayIcon, _Publisher, _InstallDate, _InstallLocation, _UninstallString);
                    _List.Add(_InstalledProgramInfo);
                }
            }
            _RegistryKey.Close();

            return _List;
        }

        /// <summary>
        /// Runs on the caller's thread and blocks until every item finishes or Cancel is seen; it
        /// returns one FailedAttempt per msiexec exit code other than 0 and 3010 (removed, restart
        /// required).
        /// </summary>
        public List<FailedAttempt> Uninstall(List<InstalledProgramInfo> aInstalledProgramInfoList)
        {
            // The caller receives this list; the int field this._FailedAttempts counts the same
            // failures for the events.
            List<FailedAttempt> _FailedAttempts = new List<FailedAttempt>();

            // These local counters track the same values as _WorklistCurrentItem and
            // this._FailedAttempts; the Completed event uses the locals, and the Start and Failed
            // events use the fields.
            int _NumItemsProcessed = 0;
            int _FailedItems = 0;

            // Set before the try so that the finally block always clears it, including when a
            // handler or an unsupported mode throws.
            _UninstallProcessBussy = true;
            try
            {
                // Reset at each run, so a cancel from an earlier call does not stop this one.
                _Canceled = false;

                this._WorklistNumItems = aInstalledProgramInfoList.Count();
                this._WorklistCurrentItem = 0;
                this._FailedAttempts = _FailedItems;

                foreach (InstalledProgramInfo _InstalledProgramInfo in aInstalledProgramInfoList)
                {
                    if (!_Canceled)
                    {
                        _NumItemsProcessed++;

                        _WorklistCurrentItem++;

                        // Raised before msiexec starts; for the second of three items it reports 3
                        // items, current item 2.
                        _OnUninstallProcessStateUpdate(this, new UninstallProcessStateUpdateEventArgument(_InstalledProgramInfo.DisplayName, false, _Canceled, _WorklistNumItems, _WorklistCurrentItem, this._FailedAttempts, UninstallProgress.Start));
                        // Only ProductID items start a process; a Wizard-mode item raises Start
                        // and is then passed over without a Completed or Failed event, and any
                        // other mode throws.
                        if (_InstalledProgramInfo.UninstallMode == UninstallMode.ProductID)
                        {
                            using (Process _InstallerProcess = new Process())
                            {
                                // The interaction mode selects the arguments; "B" formats the GUID
                                // with braces, giving "/uninstall {…} /quiet /norestart" for
                                // Silent, while Wizard omits /quiet so msiexec shows its
                                // interface.
                                if (_InstalledProgramInfo.UninstallUserInteractionMode == UninstallUserInteractionMode.Silent)
                                {
                                    _InstallerProcess.StartInfo.FileName = "msiexec.exe";
                                    _InstallerProcess.StartInfo.Arguments = "/uninstall " + _InstalledProgramInfo.IdentifyingNumber.ToString("B") + " /quiet /norestart";
                                }
                                else if (_InstalledProgramInfo.UninstallUserInteractionMode == UninstallUserInteractionMode.Wizard)
                                {
                                    _InstallerProcess.StartInfo.FileName = "msiexec.exe";
                                    _InstallerProcess.StartInfo.Arguments = "/uninstall " + _InstalledProgramInfo.IdentifyingNumber.ToString("B") + " /norestart";
                                }
                                else
                                {
                                    throw new Exception("Unsupported uninstall user interaction mode");
                                }
                                _InstallerProcess.Start();
                                // Busy-waits on HasExited so a cancel can kill the running installer
                                // once and wait for it to exit; after Kill the exit code is nonzero
                                // and the item is reported as failed.
                                while (!_InstallerProcess.HasExited)
                                {
                                    if (_Canceled)
                                    {
                                        _InstallerProcess.Kill();
                                        _InstallerProcess.WaitForExit();
                                    }
                                }
                                if (_InstallerProcess.ExitCode == 0 || _InstallerProcess.ExitCode == 3010)
                                {
                                    _OnUninstallProcessStateUpdate(this, new UninstallProcessStateUpdateEventArgument(_InstalledProgramInfo.DisplayName, true, _Canceled, aInstalledProgramInfoList.Count, _NumItemsProcessed, _FailedItems, UninstallProgress.Completed));
                                }
                                else
                                {
                                    // The program name is the only detail recorded: the reason is
                                    // None and there is no exception.
                                    _FailedAttempts.Add(new FailedAttempt(_InstalledProgramInfo.DisplayName, FailedReason.None, null));
                                    // The local count and the field count are raised together so
                                    // that both report the same number.
                                    _FailedItems++;
                                    this._FailedAttempts++;
                                    _OnUninstallProcessStateUpdate(this, new UninstallProcessStateUpdateEventArgument(_InstalledProgramInfo.DisplayName, false, _Canceled, _WorklistNumItems, _WorklistCurrentItem, this._FailedAttempts, UninstallProgress.Failed));
                                }
                            }
                        }
                        else if (_InstalledProgramInfo.UninstallMode != UninstallMode.Wizard)
                        {
                            throw new Exception("Unsupported uninstall mode");
                        }

                        // Checked after each item, so a cancel stops the run once the current item
                        // finishes or is killed.
                        if (_Canceled)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                _UninstallProcessBussy = false;
            }
            return _FailedAttempts;
        }

        public void Cancel()
        {
            // Has an effect only while Uninstall is running; a call made while idle is ignored and
            // does not carry over to the next run.
            if (_UninstallProcessBussy)
            {
                _Canceled = true;
            }
        }

        //  events
        private void NewVersionChecker_OnNewVersionChecked(object sender, NewVersionCheckedEventArgument e)
        {
            // Passes the checker's argument on unchanged, with this layer as the sender.
            if (_OnNewVersionChecked != null)
            {
                _OnNewVersionChecked(this, e);
            }
        }

        #endregion

        //  events
        #region events

        public event EventHandler<UninstallProcessStateUpdateEventArgument> OnUninstallProcessStateUpdate
        {
            add
            {
                // Both public events only forward add and remove to their private delegates.
                _OnUninstallProcessStateUpdate += value;
            }
            remove
            {
                _OnUninstallProcessStateUpdate -= value;
            }
        }

        public event EventHandler<NewVersionCheckedEventArgument> OnNewVersionChecked
        {
            add
            {
                _OnNewVersionChecked += value;
            }
            remove
            {
                _OnNewVersionChecked -= value;
            }
        }

        #endregion
    }
}
