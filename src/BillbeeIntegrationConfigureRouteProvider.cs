using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.BillbeeIntegration
{
    //routes of the plugin: the shop API Billbee calls and the admin pages
    public class BillbeeIntegrationConfigureRouteProvider : IRouteProvider
    {
        #region Constants

        //path of the configuration page below the store location, without any leading slash
        public const string ConfigurationPath = "Admin/BillbeeIntegrationSettings/Configure";

        //route name of the configuration page
        public const string ConfigurationRouteName = "MelveVo.Plugin.Misc.BillbeeIntegration.Configure";

        //route name of the other admin pages (log, order preview and resend, the configuration page's actions)
        public const string AdminRouteName = "MelveVo.Plugin.Misc.BillbeeIntegration.Admin";

        #endregion

        #region Methods

        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            //the shop API Billbee calls
            endpointRouteBuilder.MapControllerRoute(name: BillbeeIntegrationDefaults.ApiRouteName,
                pattern: BillbeeIntegrationDefaults.ApiRoutePath,
                defaults: new { controller = "BillbeeApi", action = "Index" });

            //configuration page (GET shows it, the POSTs save it, generate a key and test the REST connection)
            endpointRouteBuilder.MapControllerRoute(name: ConfigurationRouteName,
                pattern: ConfigurationPath,
                defaults: new { controller = "BillbeeIntegrationSettings", action = "Configure", area = AreaNames.ADMIN });

            //the other actions of the plugin's admin controllers, e.g. Admin/BillbeeIntegrationLog/List, Admin/BillbeeIntegrationLog/View/5,
            //Admin/BillbeeIntegrationOrder/Preview?orderId=5
            endpointRouteBuilder.MapControllerRoute(name: AdminRouteName,
                pattern: "Admin/{controller}/{action}/{id?}",
                defaults: new { area = AreaNames.ADMIN },
                constraints: new { controller = "BillbeeIntegrationSettings|BillbeeIntegrationLog|BillbeeIntegrationOrder" });
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 0;

        #endregion
    }
}
