/*
 * Links one state, by id and name, to an action id.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models
{
    public record StateActionModel : BaseNopModel
    {
        public int StateId { get; set; }
        public string StateName { get; set; }
        public int ActionId { get; set; }
    }
}
