// Stand-in for nopCommerce (the host program): the settings class CustomerSettings. Written from the plug-in's callers.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

public partial class CustomerSettings : ISettings
{
    public bool UsernamesEnabled { get; set; }
}
