/*
 * Progress snapshot sent with each uninstall state-update event; the constructor sets all values,
 * and none can change after that.
 */
using System;
using BatchUninstaller.Business.Enumerables;

namespace BatchUninstaller.Business.EventArguments
{
    public class UninstallProcessStateUpdateEventArgument: EventArgs
    {
        //  properties
        #region properties

        public string CurrentProgramName { get; private set; }
        /// <summary>
        /// True only on the event raised after msiexec exits with 0 or 3010.
        /// </summary>
        public bool Completed { get; private set; }
        public bool Canceled { get; private set; }
        public int WorklistNumItems { get; private set; }
        /// <summary>
        /// 1-based position of the current item, counted against WorklistNumItems; for the first of
        /// two items it is 1 of 2.
        /// </summary>
        public int WorklistCurrentItem { get; private set; }
        /// <summary>
        /// Number of failures so far in this run, including the current item when the stage is
        /// Failed.
        /// </summary>
        public int FailedAttempts { get; private set; }
        public UninstallProgress UninstallProgress { get; private set; }

        #endregion

        //  constructor
        #region constructor

        public UninstallProcessStateUpdateEventArgument(string aCurrentProgramName, bool aCompleted, bool aCanceled, int aWorklistNumItems, int aWorklistCurrentItem, int aFailedAttempts, UninstallProgress aUninstallProgress)
        {
            CurrentProgramName = aCurrentProgramName;
            Completed = aCompleted;
            Canceled = aCanceled;
            WorklistNumItems = aWorklistNumItems;
            WorklistCurrentItem = aWorklistCurrentItem;
            FailedAttempts = aFailedAttempts;
            UninstallProgress = aUninstallProgress;
        }

        #endregion
    }
}
