// Stand-in for nopCommerce (the host program): product attributes, their XML and attribute combinations. Written from the plug-in's callers.
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductAttributeService
{
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);

    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
}

/// <summary>
/// Reads attributes XML: &lt;Attributes&gt;&lt;ProductAttribute ID="mapping id"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value id or text&lt;/Value&gt;...
/// </summary>
public interface IProductAttributeParser
{
    /// <summary>
    /// The product's combination with the same attribute values as the XML, in any order.
    /// </summary>
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);

    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
}

public interface IProductAttributeFormatter
{
    /// <summary>
    /// "Attribute: value" per selected attribute, joined by the separator; prices added as [+1.00] or [+10%].
    /// </summary>
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store,
        string separator = "<br />", bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true,
        bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
}

public class ProductAttributeService(IRepository<ProductAttributeCombination> combinationRepository) : IProductAttributeService
{
    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId)
        => productAttributeCombinationId > 0 ? await combinationRepository.GetByIdAsync(productAttributeCombinationId) : null;

    /// <summary>
    /// Returns any combination with this SKU. nopCommerce's version also joins the product table
    /// and skips combinations of deleted products.
    /// </summary>
    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        sku = sku.Trim();
        return (await combinationRepository.GetAllAsync(query => query.Where(combination => combination.Sku == sku).OrderBy(combination => combination.Id)))
            .FirstOrDefault();
    }

    public virtual async Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination)
        => await combinationRepository.UpdateAsync(combination);
}

public class ProductAttributeParser(IRepository<ProductAttributeCombination> combinationRepository,
    IRepository<ProductAttributeValue> valueRepository) : IProductAttributeParser
{
    /// <summary>
    /// The (mapping id, value) pairs of attributes XML; none for empty or broken XML.
    /// </summary>
    public static IList<(int MappingId, string Value)> ParseAttributes(string attributesXml)
    {
        if (string.IsNullOrWhiteSpace(attributesXml))
            return [];

        try
        {
            return XDocument.Parse(attributesXml).Descendants("ProductAttribute")
                .SelectMany(attribute => attribute.Descendants("Value").Select(value => (
                    int.TryParse((string)attribute.Attribute("ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0,
                    value.Value.Trim())))
                .ToList();
        }
        catch (System.Xml.XmlException)
        {
            return [];
        }
    }

    /// <summary>
    /// Compares every attribute. nopCommerce's version takes an ignoreNonCombinableAttributes flag,
    /// on by default, that leaves non-combinable attributes out of the comparison.
    /// </summary>
    public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
    {
        var wanted = ParseAttributes(attributesXml).ToHashSet();
        if (product is null || wanted.Count == 0)
            return null;

        return (await combinationRepository.GetAllAsync(query => query.Where(combination => combination.ProductId == product.Id).OrderBy(combination => combination.Id)))
            .FirstOrDefault(combination => wanted.SetEquals(ParseAttributes(combination.AttributesXml)));
    }

    public virtual async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
    {
        var values = new List<ProductAttributeValue>();
        foreach (var (mappingId, text) in ParseAttributes(attributesXml))
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueId)
                && await valueRepository.GetByIdAsync(valueId) is { } value && value.ProductAttributeMappingId == mappingId)
                values.Add(value);

        return values;
    }
}

public class ProductAttributeFormatter(IRepository<ProductAttribute> attributeRepository,
    IRepository<ProductAttributeMapping> mappingRepository,
    IRepository<ProductAttributeValue> valueRepository) : IProductAttributeFormatter
{
    /// <summary>
    /// Ignores customer, store, allowHyperlinks and renderGiftCardAttributes. nopCommerce formats
    /// fixed price adjustments through its price formatter, in the customer's currency and with
    /// tax, and adds gift card recipient and sender lines for gift card products.
    /// </summary>
    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store,
        string separator = "<br />", bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true,
        bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
    {
        // Returns an empty string at once. nopCommerce still renders gift card attributes when
        // renderProductAttributes is false.
        if (!renderProductAttributes)
            return string.Empty;

        var lines = new List<string>();
        foreach (var (mappingId, text) in ProductAttributeParser.ParseAttributes(attributesXml))
        {
            if (await mappingRepository.GetByIdAsync(mappingId) is not { } mapping || mapping.ProductId != product.Id)
                continue;

            var valueText = text;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueId)
                && await valueRepository.GetByIdAsync(valueId) is { } value && value.ProductAttributeMappingId == mappingId)
            {
                valueText = value.Name;
                if (renderPrices && value.PriceAdjustment != decimal.Zero)
                    valueText += value.PriceAdjustmentUsePercentage
                        ? string.Format(CultureInfo.InvariantCulture, " [{0:+0.##;-0.##}%]", value.PriceAdjustment)
                        : string.Format(CultureInfo.InvariantCulture, " [{0:+0.00;-0.00}]", value.PriceAdjustment);
            }

            var line = $"{(await attributeRepository.GetByIdAsync(mapping.ProductAttributeId))?.Name}: {valueText}";
            lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
        }

        return string.Join(separator, lines);
    }
}
