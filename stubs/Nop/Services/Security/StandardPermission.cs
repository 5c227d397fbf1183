// Stand-in for nopCommerce (the host program): the names of the host's permissions. Written from the plug-in's callers.
namespace Nop.Services.Security;

public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }

    public static class Orders
    {
        public const string ORDERS_VIEW = "Orders.View";
        public const string ORDERS_CREATE_EDIT_DELETE = "Orders.CreateEditDelete";
    }
}
