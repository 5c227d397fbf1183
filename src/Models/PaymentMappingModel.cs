/*
 * Carries one payment method's system and friendly names with a type id and type name.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models
{
    public record PaymentMappingModel : BaseNopModel
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public int TypeId { get; set; }
        public string AutoTypeName { get; set; }
    }
}
