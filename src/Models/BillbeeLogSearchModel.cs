/*
 * Holds the filters for searching the Billbee log list in the admin area, on top of the paging
 * fields from BaseSearchModel. Each dropdown filter pairs a selected value with an Available list
 * of SelectListItem entries. The constructor sets each of those lists to an empty list.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models;

public record BillbeeLogSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// Starting every option list empty lets a view enumerate them before any items are added, with
    /// no null checks.
    /// </summary>
    public BillbeeLogSearchModel()
    {
        AvailableStores = [];
        AvailableDirections = [];
        AvailableActions = [];
        AvailableLogLevels = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// Nullable and hinted as DateNullable, so the form can leave the date blank and it binds as
    /// null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.Direction")]
    public int DirectionId { get; set; }

    public IList<SelectListItem> AvailableDirections { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.Action")]
    public string SearchAction { get; set; }

    public IList<SelectListItem> AvailableActions { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.Level")]
    public int LogLevelId { get; set; }

    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// Int32Nullable lets an empty box bind as null, unlike StoreId, which is a plain int whose
    /// default is 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Log.Search.Text")]
    public string SearchText { get; set; }

    #endregion
}
