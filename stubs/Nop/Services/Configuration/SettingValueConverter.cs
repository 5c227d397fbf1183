// Stand-in for nopCommerce (the host program): the text form of setting and attribute values. Written from the plug-in's callers.
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace Nop.Services.Configuration;

/// <summary>
/// Turns values into the text stored in Setting and GenericAttribute rows and back: simple types and enums through
/// their invariant type converter, dates as round-trip text, everything else (lists, ...) as JSON.
/// </summary>
public static class SettingValueConverter
{
    public static string ToText(object value)
    {
        if (value is null)
            return string.Empty;

        var type = value.GetType();
        if (value is DateTime dateTime)
            return dateTime.ToString("O", CultureInfo.InvariantCulture);

        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string))
            ? converter.ConvertToInvariantString(value)
            : JsonConvert.SerializeObject(value);
    }

    /// <summary>
    /// Converts stored text to the type; false when the text does not fit the type.
    /// </summary>
    public static bool TryParse(string text, Type type, out object value)
    {
        value = null;
        var underlying = Nullable.GetUnderlyingType(type);
        if (text is null || (text.Length == 0 && underlying is not null))
            return !type.IsValueType || underlying is not null;

        try
        {
            var target = underlying ?? type;
            if (target == typeof(DateTime))
                value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            else
            {
                var converter = TypeDescriptor.GetConverter(target);
                value = converter.CanConvertFrom(typeof(string))
                    ? converter.ConvertFromInvariantString(text)
                    : JsonConvert.DeserializeObject(text, target);
            }

            return true;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or NotSupportedException or JsonException)
        {
            return false;
        }
    }
}
