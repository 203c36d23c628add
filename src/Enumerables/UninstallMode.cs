/*
 * How an entry is removed: not set, by msiexec product code, or Wizard.
 */
namespace BatchUninstaller.Business.Enumerables
{
    public enum UninstallMode
    {
        None,
        ProductID,
        Wizard
    }
}
