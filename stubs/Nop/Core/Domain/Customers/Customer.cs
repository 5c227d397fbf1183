// Stand-in for nopCommerce (the host program): the entity Customer. Written from the plug-in's callers.
namespace Nop.Core.Domain.Customers;

public partial class Customer : BaseEntity
{
    public string Username { get; set; }
    public string Email { get; set; }
}
