/*
 * Mutable nopCommerce view model that carries one order's Billbee sync dates and count, state,
 * tracking, last error, export inclusion, permissions and license status to the order-details
 * card; it holds no logic, so whatever code builds the card sets every value.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models;

/// <summary>
/// Order-details card model: Billbee sync state of an order, plus
/// the per-order "include in export" toggle.
/// </summary>
public record BillbeeOrderCardModel : BaseNopModel
{
    /// <summary>
    /// Properties with NopResourceDisplayName take their labels from those locale resource keys;
    /// properties without it, like this one, get no resource label here.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Below, null marks an absent date or text, while flags and counts left unset stay false and
    /// zero.
    /// </summary>
    public bool HasRecord { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.FirstSent")]
    public DateTime? FirstSentOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.LastSent")]
    public DateTime? LastSentOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.SentCount")]
    public int SentCount { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.Acknowledged")]
    public DateTime? AcknowledgedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.State")]
    public string? StateName { get; set; }

    /// <summary>
    /// This record does not keep StateId consistent with StateName.
    /// </summary>
    public int? StateId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.StateDate")]
    public DateTime? StateOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.Tracking")]
    public string? TrackingNumber { get; set; }

    public string? ShippingCarrier { get; set; }

    public string? TrackingUrl { get; set; }

    public bool TrackingPending { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.OrderCard.LastError")]
    public string? LastError { get; set; }

    public DateTime? LastErrorOn { get; set; }

    public bool IsIncluded { get; set; }

    /// <summary>
    /// This record does not tie NotIncludedReason to IsIncluded.
    /// </summary>
    public string? NotIncludedReason { get; set; }

    public bool CanEdit { get; set; }

    public bool CanViewLog { get; set; }

    public int LogCount { get; set; }

    public bool LicenseBlocked { get; set; }

    public string? LicenseMessage { get; set; }
}
