// Stand-in for nopCommerce (the host program): the mark that keeps a bound string untrimmed. Written from the plug-in's callers.
namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Keeps the leading and trailing blanks of a posted string; without it NopTrimModelBinderProvider trims the value
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class NoTrimAttribute : Attribute
{
}
