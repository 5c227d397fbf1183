// Stand-in for the plug-in's licence component and its licence server: TestDataPlugin, compiled into the plug-in.
// The licence server can't be had, so this stand-in's server always refuses: a serial number is never accepted and a
// trial is never renewed. The plug-in runs as a trial of TrialDays days from the start kept in the host's settings
// (set when first needed); no key, setting or date passes the check. Written from the plug-in's callers.
using System.Globalization;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BillbeeIntegration;

/// <summary>
/// Licence component: licence status, message, store URL, trial end, registration and trial renewal.
/// </summary>
public class TestDataPlugin(ISettingService settingService, IStoreContext storeContext)
{
    /// <summary>
    /// Length of the trial.
    /// </summary>
    public const int TrialDays = 30;

    /// <summary>
    /// Setting (all stores) that keeps the trial's start, UTC, round-trip format.
    /// </summary>
    public const string TrialStartSettingKey = "melvevo.billbeeintegration.licence.trialstartutc";

    /// <summary>
    /// Setting (all stores) that keeps the serial number the licence server refused last.
    /// </summary>
    public const string RefusedSerialNumberSettingKey = "melvevo.billbeeintegration.licence.refusedserialnumber";

    private const string ServerRefusedRenewal = "The licence server refused to extend the trial period.";

    private readonly ISettingService _settingService = settingService;
    private readonly IStoreContext _storeContext = storeContext;
    private readonly List<string> _errors = new();
    private DateTime? _trialStartUtc;

    /// <summary>
    /// Gets the licence status: TrialExpired once the trial has ended, BadSerialNumber during the trial when the saved
    /// serial number was refused, Unregistered otherwise.
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (DateTime.UtcNow >= await GetTrialEndUtcAsync())
            return LicenseStatus.TrialExpired;

        var serialNumber = await GetSavedSerialNumberAsync();
        if (!string.IsNullOrEmpty(serialNumber)
            && serialNumber == await _settingService.GetSettingByKeyAsync<string>(RefusedSerialNumberSettingKey, null, 0))
            return LicenseStatus.BadSerialNumber;

        return LicenseStatus.Unregistered;
    }

    /// <summary>
    /// Gets the message about the licence: its status and the trial's end.
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        var trialEnd = FormatUtc(await GetTrialEndUtcAsync());

        return status switch
        {
            LicenseStatus.TrialExpired => $"Licence status: {status}. The trial period ended on {trialEnd}; no serial number has been accepted by the licence server.",
            LicenseStatus.BadSerialNumber => $"Licence status: {status}. The licence server refused the saved serial number. The trial period ends on {trialEnd}.",
            _ => $"Licence status: {status}. No serial number has been accepted by the licence server. The trial period ends on {trialEnd}."
        };
    }

    /// <summary>
    /// Gets the URL of the current store, which a licence is bound to.
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        return store?.Url ?? string.Empty;
    }

    /// <summary>
    /// Gets the trial's end as text (UTC).
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return FormatUtc(GetTrialEndUtcAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Sends the saved serial number to the licence server, which refuses it, and keeps the refusal.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        _errors.Clear();
        await GetTrialEndUtcAsync();

        var serialNumber = await GetSavedSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
        {
            await _settingService.SetSettingAsync(RefusedSerialNumberSettingKey, string.Empty, 0);
            return;
        }

        await _settingService.SetSettingAsync(RefusedSerialNumberSettingKey, serialNumber, 0);
        _errors.Add($"The licence server refused the serial number {serialNumber}.");
    }

    /// <summary>
    /// Asks the licence server to extend the trial, which it refuses.
    /// </summary>
    /// <returns>Whether the trial was extended: never</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();
        await GetTrialEndUtcAsync();
        _errors.Add(ServerRefusedRenewal);

        return false;
    }

    /// <summary>
    /// Indicates whether the last call to the licence server left errors.
    /// </summary>
    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    /// <summary>
    /// Gets the errors of the last call to the licence server.
    /// </summary>
    public IList<string> GetErrors()
    {
        return _errors.ToList();
    }

    private async Task<string> GetSavedSerialNumberAsync()
    {
        var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(0);
        return settings.SerialNumber?.Trim() ?? string.Empty;
    }

    private async Task<DateTime> GetTrialEndUtcAsync()
    {
        if (_trialStartUtc == null)
        {
            var value = await _settingService.GetSettingByKeyAsync<string>(TrialStartSettingKey, null, 0);
            if (string.IsNullOrWhiteSpace(value))
            {
                _trialStartUtc = DateTime.UtcNow;
                await _settingService.SetSettingAsync(TrialStartSettingKey, _trialStartUtc.Value.ToString("o", CultureInfo.InvariantCulture), 0);
            }
            else if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start)
                && start <= DateTime.UtcNow)
            {
                _trialStartUtc = start;
            }
            else
            {
                // a start this component did not write (unreadable or in the future) ends the trial
                _trialStartUtc = DateTime.MinValue;
            }
        }

        return _trialStartUtc.Value.AddDays(TrialDays);
    }

    private static string FormatUtc(DateTime utc)
    {
        return utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
    }
}
