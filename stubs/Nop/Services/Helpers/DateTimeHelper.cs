// Stand-in for nopCommerce (the host program): conversion between UTC and the user's time. Written from the plug-in's callers.
namespace Nop.Services.Helpers;

public interface IDateTimeHelper
{
    /// <summary>
    /// The time zone of the user; the stand-in has one user, the host's admin, in the host's local time zone.
    /// </summary>
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();

    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);

    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

public class DateTimeHelper : IDateTimeHelper
{
    public virtual Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

    public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        => TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, sourceDateTimeKind), await GetCurrentTimeZoneAsync());

    public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
        return sourceTimeZone.IsInvalidTime(dt) ? dt : TimeZoneInfo.ConvertTimeToUtc(dt, sourceTimeZone);
    }
}
