/*
 * Whether msiexec runs with /quiet (Silent) or shows its interface (Wizard).
 */
namespace BatchUninstaller.Business.Enumerables
{
    public enum UninstallUserInteractionMode
    {
        None,
        Silent,
        Wizard
    }
}
