/*
 * Logging verbosity levels, ascending in steps of ten from None to All.
 */
namespace MelveVo.Plugin.Misc.BillbeeIntegration.Domain
{
    public enum IntegrationLogMode
    {
        None = 0,
        ErrorsOnly = 10,
        ChangesAndErrors = 20,
        All = 30
    }
}
