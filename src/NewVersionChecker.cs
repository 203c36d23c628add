/*
 * Downloads an update-description XML file from a URL without waiting and compares its version
 * with the running program's. DoCheck only starts the download. The completion handler parses the
 * text with DTD processing prohibited and no resolver, and checks the root's applicationname
 * attribute. It then raises OnNewVersionChecked with whether the published version is newer, the
 * version text and the update URL. A failed or blank download ends the check without raising
 * anything.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using BatchUninstaller.Business.EventArguments;

namespace BatchUninstaller.Business
{
    public class NewVersionChecker
    {
        //  fields
        #region fields

        private string _Url;
        private string _ApplicationName;
        private Version _MainProgramVersion;

        #endregion

        //  events
        #region events

        private event EventHandler<NewVersionCheckedEventArgument> _OnNewVersionChecked;

        #endregion

        //  constructors
        #region constructors

        public NewVersionChecker(string aUrl, string aApplicationName, Version aMainProgramVersion)
        {
            _Url = aUrl;
            _ApplicationName = aApplicationName;
            _MainProgramVersion = aMainProgramVersion;
        }

        #endregion

        //  methods
        #region methods

        public void DoCheck()
        {
            using (WebClient _WebClient = new WebClient())
            {
                _WebClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
                // DownloadStringAsync returns at once; the result arrives later in
                // WebClient_DownloadStringCompleted.
                _WebClient.DownloadStringAsync(new Uri(_Url));
            }
        }

        //  events
        private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // A download error or a blank body ends the check here, and no event is raised.
            if (e.Error == null && !String.IsNullOrWhiteSpace(e.Result))
            {
                XDocument _XDocument;
                XmlReaderSettings _XmlReaderSettings = new XmlReaderSettings();
                // With DTDs prohibited and no resolver, the parser neither processes document type
                // declarations nor fetches outside resources named in the downloaded text.
                _XmlReaderSettings.DtdProcessing = DtdProcessing.Prohibit;
                _XmlReaderSettings.XmlResolver = null;
                using (XmlReader _XmlReader = XmlReader.Create(new StringReader(e.Result), _XmlReaderSettings))
                {
                    _XDocument = XDocument.Load(_XmlReader);
                }
                // The root element must be named updateinfo, with an applicationname attribute and
                // version and updateurl child elements.
                XElement _XUpdateInfo = _XDocument.Element("updateinfo");

                if (_XUpdateInfo.Attribute("applicationname").Value == _ApplicationName)
                {
                    XElement _XVersion = _XUpdateInfo.Element("version");
                    XElement _XReleaseDate = _XUpdateInfo.Element("releasedate");
                    XElement _XUpdateUrl = _XUpdateInfo.Element("updateurl");

                    // The published version is compared with the running one: "1.3.0" against a
                    // running 1.2.0 gives a positive result and HasNewVersion is true, while an
                    // equal version gives 0 and false.
                    Version _NewVersion = new Version(_XVersion.Value);
                    int _VersionComparation = _NewVersion.CompareTo(_MainProgramVersion);

                    if (_OnNewVersionChecked != null)
                    {
                        // The version is passed as the raw element text, not in the parsed Version
                        // form.
                        _OnNewVersionChecked(this, new NewVersionCheckedEventArgument(_VersionComparation > 0, _XVersion.Value, _XUpdateUrl.Value));
                    }
                }
                else
                {
                    // An application-name mismatch throws inside the completion handler instead of
                    // raising the event.
                    throw new Exception("Application name does not match web update file");
                }
            }
        }

        #endregion

        //  events
        #region event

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
