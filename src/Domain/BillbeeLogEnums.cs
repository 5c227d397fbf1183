/*
 * Direction and severity enums for log entries. Their explicit numbers are what filters compare
 * against, so keep them fixed.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Domain
{
    public enum BillbeeLogDirection
    {
        Inbound = 1,
        Outbound = 2
    }

    public enum BillbeeLogLevel
    {
        Information = 10,
        Warning = 20,
        Error = 30
    }
}
