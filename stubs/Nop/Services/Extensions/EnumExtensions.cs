// Stand-in for nopCommerce (the host program): select lists of enum values. Written from the plug-in's callers.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The enum's values (Value = number, Text = localized name unless useLocalization is off), optionally with the value selected.
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
    {
        var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues<TEnum>())
        {
            var id = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(id) == true)
                continue;

            items.Add(new SelectListItem
            {
                Value = id.ToString(),
                Text = localizationService is null ? value.ToString() : await localizationService.GetLocalizedEnumAsync(value)
            });
        }

        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
