using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Components;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;

namespace MelveVo.Plugin.Misc.BillbeeIntegration
{
    //the plugin offers a REST API Billbee calls to import and update orders and to querry products
    public class BillbeeIntegrationPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly IWebHelper _webHelper;
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        private readonly WidgetSettings _widgetSettings;

        #endregion

        #region Ctor

        public BillbeeIntegrationPlugin(ISettingService settingService,
            IScheduleTaskService scheduleTaskService,
            IWebHelper webHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            WidgetSettings widgetSettings)
        {
            _settingService = settingService;
            _scheduleTaskService = scheduleTaskService;
            _webHelper = webHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _widgetSettings = widgetSettings;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        /// <returns>Configuration page URL</returns>
        public override string GetConfigurationPageUrl()
        {
            return _webHelper.GetStoreLocation() + BillbeeIntegrationConfigureRouteProvider.ConfigurationPath;
        }

        /// <summary>
        /// Gets the list of supported widget zones
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the list of supported widget zones
        /// </returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            //shows the Billbee block on the order details page
            return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.OrderDetailsBlock });
        }

        /// <summary>
        /// Gets the type of the view component used to render the widget
        /// </summary>
        /// <param name="widgetZone">Widget zone where the widget will be rendered</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            ArgumentNullException.ThrowIfNull(widgetZone);
            return typeof(BillbeeIntegrationViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => true;

        /// <summary>
        /// Install the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            //locales
            await InstallLocaleResources.InstallAsync();

            //default settings
            await _settingService.SaveSettingAsync(new BillbeeIntegrationSettings
            {
                Enabled = true,
                TestMode = false,
                //registration keys are per-instance secrets and must never ship in source code - generated fresh on every install
                SecretKey = BillbeeKeyAuthenticator.GenerateSecret(BillbeeIntegrationDefaults.SecretKeyLength),
                BasicAuthUserName = string.Empty,
                BasicAuthPassword = string.Empty,
                AllStoresInOneConnection = false,
                //only orders placed from now on are exported
                ExportFromDateUtc = DateTime.UtcNow,
                ExportOrderStatusIds = BillbeeIntegrationDefaults.DefaultExportOrderStatusIds,
                ExportUnpaidOrders = true,
                ExportInCustomerCurrency = true,
                SplitStreetAndHouseNumber = true,
                ExportAdjustmentLines = true,
                ExportCheckoutAttributesAsComment = true,
                ExportCustomerVisibleNotes = false,
                DeliverySourceCountryCode = string.Empty,
                StartDateOverlapMinutes = 120,
                MaxPageSize = BillbeeIntegrationDefaults.DefaultPageSize,
                StateForPending = 1,
                StateForProcessing = 2,
                StateForPaid = 3,
                StateForShipped = 4,
                StateForComplete = 7,
                StateForCancelled = 8,
                PaymentMethodMapping = string.Empty,
                DefaultPaymentTypeId = BillbeeIntegrationDefaults.DefaultPaymentTypeId,
                ApplyOrderStates = true,
                InboundStateActions = BillbeeIntegrationDefaults.DefaultInboundStateActions,
                NotifyCustomerShipped = true,
                NotifyCustomerDelivered = false,
                NotifyCustomerCancelled = false,
                AddOrderNotes = true,
                AcknowledgeOrderNote = true,
                ProductSyncEnabled = true,
                ExportCombinationsAsProducts = true,
                ExportProductDescriptions = true,
                StockSyncEnabled = false,
                StockWarehouseId = 0,
                RestApiKey = BillbeeIntegrationDefaults.DefaultRestApiKey,
                RestUserName = string.Empty,
                RestApiPassword = string.Empty,
                UseRestTrackingLookup = false,
                LogMode = IntegrationLogMode.ChangesAndErrors,
                LogRetentionDays = 30,
                showDebugInfo = false,
                SerialNumber = string.Empty,
                Version = PluginLog.ReleaseVersion
            });

            //activate the widget
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            //scheduled task
            if (await _scheduleTaskService.GetTaskByTypeAsync(BillbeeIntegrationDefaults.TaskType) == null)
            {
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = BillbeeIntegrationDefaults.TaskName,
                    Seconds = BillbeeIntegrationDefaults.TaskSeconds,
                    Type = BillbeeIntegrationDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                });
            }

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            //locales
            await InstallLocaleResources.UnInstallAsync($"{BillbeeIntegrationDefaults.ResourceMask}.*");

            //scheduled task
            if (await _scheduleTaskService.GetTaskByTypeAsync(BillbeeIntegrationDefaults.TaskType) is ScheduleTask task)
                await _scheduleTaskService.DeleteTaskAsync(task);

            //remove the widget registration again
            if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            //settings
            await _settingService.DeleteSettingAsync<BillbeeIntegrationSettings>();

            //per-order attributes of the order details page
            await _genericAttributeRepository.DeleteAsync(attribute => attribute.Key.StartsWith(BillbeeIntegrationDefaults.AttributePrefix));

            await base.UninstallAsync();
        }

        /// <summary>
        /// Update the plugin on account of resources, settings and new version number
        /// </summary>
        /// <param name="currentVersion">Current version</param>
        /// <param name="targetVersion">Target version</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = await settingService.LoadSettingAsync<BillbeeIntegrationSettings>();

            var isOlderVersion = settings.Version < PluginLog.ReleaseVersion;

            //locales
            await InstallLocaleResources.UpdateAsync(isOlderVersion);

            //settings reflecting the version number
            if (isOlderVersion)
            {
                settings.Version = PluginLog.ReleaseVersion;
                await settingService.SaveSettingAsync(settings, x => x.Version);
                await settingService.ClearCacheAsync();
            }

            await base.UpdateAsync(currentVersion, targetVersion);
        }

        #endregion
    }
}
