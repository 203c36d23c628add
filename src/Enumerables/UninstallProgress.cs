/*
 * Stage of one item reported in each uninstall state-update event.
 */
namespace BatchUninstaller.Business.Enumerables
{
    public enum UninstallProgress
    {
        None,
        Start,
        Completed,
        Failed
    }
}
