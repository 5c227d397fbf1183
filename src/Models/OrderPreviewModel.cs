/*
 * Carries one order's preview: its ids, whether it is included and why not, its state and a JSON
 * text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models
{
    public record OrderPreviewModel : BaseNopModel
    {
        public int OrderId { get; set; }
        public string CustomOrderNumber { get; set; }
        public bool IsIncluded { get; set; }
        public string NotIncludedReason { get; set; }
        public string StateName { get; set; }
        public int StateId { get; set; }
        public string Json { get; set; }
    }
}
