/*
 * Holds one installed program as read from its registry uninstall entry; its values can be
 * changed, so a caller can, for example, set another interaction mode before passing the list to
 * Uninstall.
 */
using System;
using System.Drawing;
using BatchUninstaller.Business.Enumerables;

namespace BatchUninstaller.Business
{
    public class InstalledProgramInfo
    {
        //  constructor
        #region constructor

        public InstalledProgramInfo(UninstallMode aUninstallMode, UninstallUserInteractionMode aUninstallUserInteractionMode, Guid aIdentifyingNumber, String aDisplayName, String aDisplayVersion, Bitmap aDisplayIcon, String aPublisher, DateTime aInstallDate, String aInstallLocation, String aUninstallString)
        {
            UninstallMode = aUninstallMode;
            UninstallUserInteractionMode = aUninstallUserInteractionMode;
            IdentifyingNumber = aIdentifyingNumber;
            DisplayName = aDisplayName;
            DisplayVersion = aDisplayVersion;
            DisplayIcon = aDisplayIcon;
            Publisher = aPublisher;
            InstallDate = aInstallDate;
            InstallLocation = aInstallLocation;
            UninstallString = aUninstallString;
        }

        #endregion

        //  properties
        #region properties

        public UninstallMode UninstallMode { get; set; }
        public UninstallUserInteractionMode UninstallUserInteractionMode { get; set; }
        /// <summary>
        /// The MSI product code, which Uninstall passes to msiexec in braced form when
        /// UninstallMode is ProductID.
        /// </summary>
        public Guid IdentifyingNumber { get; set; }
        public String DisplayName { get; set; }
        public String DisplayVersion { get; set; }
        /// <summary>
        /// Null when the registry DisplayIcon path was absent, named no existing file or could not
        /// be loaded as a bitmap.
        /// </summary>
        public Bitmap DisplayIcon { get; set; }
        public String Publisher { get; set; }
        /// <summary>
        /// DateTime.MinValue when the registry InstallDate was missing or not in yyyyMMdd form.
        /// </summary>
        public DateTime InstallDate { get; set; }
        public String InstallLocation { get; set; }
        /// <summary>
        /// Read from the registry but not used by Uninstall, which builds its own msiexec command.
        /// </summary>
        public String UninstallString { get; set; }

        #endregion
    }
}
