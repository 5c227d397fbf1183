namespace MelveVo.Plugin.Misc.BillbeeIntegration.Infrastructure;

/// <summary>
/// State of one request (one service scope) shared between the plug-in's services.
/// </summary>
public class BillbeeRequestState
{
    /// <summary>
    /// Set by BillbeeOrderStateService while it changes an order for Billbee; OrderEventConsumer then leaves the
    /// order's sync row alone, so the plug-in's own changes are not reported back to Billbee as changes.
    /// </summary>
    public bool SuppressChangeTracking { get; set; }
}
