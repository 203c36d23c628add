/*
 * Records one item whose uninstall did not succeed; BusinessLayer sets only the program name, with
 * reason None and no exception.
 */
using System;
using BatchUninstaller.Business.Enumerables;

namespace BatchUninstaller.Business
{
    public class FailedAttempt
    {
        //  constructor
        public FailedAttempt(String aProgramName, FailedReason aFailedReason, Exception aException)
        {
            ProgramName = aProgramName;
            FailedReason = aFailedReason;
            Exception = aException; 
        }

        //  properties
        public String ProgramName { get; set; }
        public FailedReason FailedReason { get; set; }
        public Exception Exception { get; set; }
    }
}
