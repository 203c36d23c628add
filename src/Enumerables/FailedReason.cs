/*
 * Reason given for a failed uninstall; None is its only value.
 */
namespace BatchUninstaller.Business.Enumerables
{
    public enum FailedReason
    {
        None
    }
}
