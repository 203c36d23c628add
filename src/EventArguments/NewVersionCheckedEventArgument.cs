/*
 * Holds the result of an update check: whether the published version is newer than the running
 * one, the published version text, and the download URL read from the update XML.
 */
using System;

namespace BatchUninstaller.Business.EventArguments
{
    public class NewVersionCheckedEventArgument : EventArgs
    {
        //  properties
        #region properties

        public bool HasNewVersion { get; private set; }
        public string NewVersion { get; private set; }
        public string DownloadUrl { get; private set; }

        #endregion

        //  constructor
        #region constructor

        public NewVersionCheckedEventArgument(bool aHasNewVersion, string aNewVersion, string aDownloadUrl)
        {
            HasNewVersion = aHasNewVersion;
            NewVersion = aNewVersion;
            DownloadUrl = aDownloadUrl;
        }

        #endregion
    }
}
