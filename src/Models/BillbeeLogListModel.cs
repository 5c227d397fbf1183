/*
 * Wraps a page of BillbeeLogModel rows for the admin log grid.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models;

public record BillbeeLogListModel : BasePagedListModel<BillbeeLogModel>
{
}
