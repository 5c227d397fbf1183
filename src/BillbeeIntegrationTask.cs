/*
 * Scheduled task that runs three stages in order each time it executes. First it confirms through
 * the plugin service that the plugin is installed. Then it checks the license and processes
 * pending tracking only if the license has not expired. Last, it deletes old log records. Each
 * stage has its own try/catch that logs the exception. A failure in the installation check ends
 * the run, while a failure in tracking does not stop the cleanup stage.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.BillbeeIntegration;

public class BillbeeIntegrationTask : IScheduleTask
{
    private readonly IBillbeeLogService _logService;
    private readonly IBillbeeOrderStateService _orderStateService;
    private readonly ILogger _logger;
    private readonly IPluginService _pluginService;
    /// <summary>
    /// Supplies the license status and the license message used by ExecuteAsync.
    /// </summary>
    private readonly TestDataPlugin _vsn;

    public BillbeeIntegrationTask(
        IBillbeeLogService logService,
        IBillbeeOrderStateService orderStateService,
        ILogger logger,
        IPluginService pluginService,
        TestDataPlugin vsn)
    {
        _logService = logService;
        _orderStateService = orderStateService;
        _logger = logger;
        _pluginService = pluginService;
        _vsn = vsn;
    }

    public async Task ExecuteAsync()
    {
        // First, verify the plugin is installed
        try
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            // The property pattern matches both a null descriptor and one with Installed set to
            // false, and either case ends the run.
            if (descriptor is not { Installed: true })
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{PluginLog.SystemName}: Error retrieving plugin descriptor.", ex);
            return;
        }

        // Then, verify the license before processing pending tracking.
        try
        {
            var licenseStatus = await _vsn.GetLicenseStatusAsync();
            // Only Expired and TrialExpired skip tracking; any other status lets processing go
            // ahead.
            if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                await _logger.WarningAsync($"{PluginLog.SystemName} license has expired, sleek, but not cool: {await _vsn.GetMessageAboutLicenceAsync()}");
            }
            else
            {
                await _orderStateService.ProcessPendingTrackingAsync();
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{PluginLog.SystemName}: Error processing pending tracking.", ex);
        }

        // Then do the actual retention cleanup
        try
        {
            // Runs whatever the license result is, so old records are removed even when tracking
            // was skipped or failed.
            await _logService.DeleteOldRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{PluginLog.SystemName}_Task: failed during retention cleanup.", ex);
        }
    }
}
