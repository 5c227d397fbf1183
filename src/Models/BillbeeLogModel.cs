/*
 * Describes one Billbee integration log entry as a row for the admin log grid, and takes its Id
 * from BaseNopEntityModel. Labels come from locale resource keys through NopResourceDisplayName.
 * Properties without that attribute, such as the numeric ids and CustomOrderNumber, carry data but
 * get no label of their own.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models;

public record BillbeeLogModel : BaseNopEntityModel
{
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Numeric direction, kept beside the Direction text below so that a row holds both the raw
    /// value and the string to show.
    /// </summary>
    public int DirectionId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Direction")]
    public string Direction { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Action")]
    public string Action { get; set; }

    /// <summary>
    /// Raw level value, paired with the LogLevel text below in the same way DirectionId is paired
    /// with Direction.
    /// </summary>
    public int LogLevelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Level")]
    public string LogLevel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Has no display-name attribute, unlike OrderId, so it gets no localized label here.
    /// </summary>
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.ProductRef")]
    public string ProductRef { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.HttpStatus")]
    public int HttpStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Duration")]
    public int DurationMs { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.IpAddress")]
    public string IpAddress { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Fields.Details")]
    public string Details { get; set; }
}
