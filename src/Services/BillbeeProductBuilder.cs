/*
 * Turns nopCommerce simple products, optionally split into attribute combinations, into
 * BillbeeProduct objects, and resolves Billbee identifiers back to products. GetProductsAsync
 * builds a query of product/combination rows, pages it, batch-loads the products and passes each
 * row to BuildProductAsync. The "productId" or "productId-combinationId" strings from
 * GetBillbeeProductId are the format ParseProductIdAsync tries first, before it falls back to SKU
 * lookups. BuildProductAsync derives title, tax-inclusive price, stock, weight and dimensions,
 * using kg and meter measures that GetMeasuresAsync loads once per instance.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

/// <summary>
/// Maps nopCommerce catalog data into Billbee-shaped product dictionaries.
/// </summary>
public class BillbeeProductBuilder
{
    private readonly ILocalizationService _localizationService;
    private readonly IManufacturerService _manufacturerService;
    private readonly IMeasureService _measureService;
    private readonly IPictureService _pictureService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IProductAttributeFormatter _productAttributeFormatter;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IProductAttributeService _productAttributeService;
    private readonly IProductService _productService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;
    private readonly IStoreMappingService _storeMappingService;
    private readonly ITaxService _taxService;
    private readonly IWorkContext _workContext;
    /// <summary>
    /// Records that the measure lookup already ran, so a lookup that returned null is not repeated
    /// on every product.
    /// </summary>
    private bool _measuresLoaded;
    private MeasureWeight? _weightMeasure;
    private MeasureDimension? _dimensionMeasure;

    public BillbeeProductBuilder(
        ILocalizationService localizationService,
        IManufacturerService manufacturerService,
        IMeasureService measureService,
        IPictureService pictureService,
        IPriceCalculationService priceCalculationService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> combinationRepository,
        IStoreMappingService storeMappingService,
        ITaxService taxService,
        IWorkContext workContext)
    {
        _localizationService = localizationService;
        _manufacturerService = manufacturerService;
        _measureService = measureService;
        _pictureService = pictureService;
        _priceCalculationService = priceCalculationService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _combinationRepository = combinationRepository;
        _storeMappingService = storeMappingService;
        _taxService = taxService;
        _workContext = workContext;
    }

    /// <summary>
    /// Builds a stable Billbee ID string from a nop product and optional combination.
    /// </summary>
    public static string GetBillbeeProductId(int productId, int combinationId)
    {
        // A combination id of zero or less means no combination, e.g. (12, 0) gives "12" and (12,
        // 5) gives "12-5"; ParseProductIdAsync reads this same format back.
        if (combinationId <= 0)
            return productId.ToString(CultureInfo.InvariantCulture);

        return productId.ToString(CultureInfo.InvariantCulture) +
               "-" +
               combinationId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets products that should be exported to Billbee.
    /// </summary>
    /// <param name="store">The current nopCommerce store.</param>
    /// <param name="settings">Connection settings for this Billbee store.</param>
    /// <param name="pageIndex">The zero-based result page index.</param>
    /// <param name="pageSize">The maximum page size.</param>
    /// <returns>Billbee product query results and the total matching row count.</returns>
    public virtual async Task<(IList<BillbeeProduct> Products, int TotalCount)> GetProductsAsync(
        Store store,
        BillbeeIntegrationSettings settings,
        int pageIndex,
        int pageSize)
    {
        // Only simple products are exported; other product types never reach the query.
        var simpleProductTypeId = (int)ProductType.SimpleProduct;

        var baseProducts = _productRepository.Table
            .Where(product => !product.Deleted &&
                              product.Published &&
                              (product.ProductTypeId == simpleProductTypeId));

        // With one connection for all stores, store mapping is skipped, so products limited to
        // other stores are exported too.
        if (!settings.AllStoresInOneConnection)
            baseProducts = await _storeMappingService.ApplyStoreMapping(baseProducts, store.Id);

        IQueryable<BillbeeProductRow> productRows;

        if (settings.ExportCombinationsAsProducts)
        {
            var combinationInventoryMethodId = (int)ManageInventoryMethod.ManageStockByAttributes;

            var combinations = _combinationRepository.Table;

            // A product gets a bare row only if its stock is not managed by attributes or it has
            // no combinations, so an attribute-managed product with combinations appears only
            // through its combination rows and never twice.
            var productsWithoutCombinations = baseProducts
                .Where(product => product.ManageInventoryMethodId != combinationInventoryMethodId ||
                                  !combinations.Any(combination => combination.ProductId == product.Id))
                .Select(product => new BillbeeProductRow
                {
                    ProductId = product.Id,
                    CombinationId = 0
                });

            // The inner join gives one row per combination, kept only for attribute-managed
            // products; combinations of other products are ignored, because those products already
            // have a bare row.
            var combinationRows = baseProducts
                .Join(
                    combinations,
                    product => product.Id,
                    combination => combination.ProductId,
                    (product, combination) => new { product, combination })
                .Where(item => item.product.ManageInventoryMethodId == combinationInventoryMethodId)
                .Select(item => new BillbeeProductRow
                {
                    ProductId = item.product.Id,
                    CombinationId = item.combination.Id
                });

            productRows = productsWithoutCombinations.Concat(combinationRows);
        }
        else
        {
            productRows = baseProducts.Select(product => new BillbeeProductRow
            {
                ProductId = product.Id,
                CombinationId = 0
            });
        }

        // Sorting by product then combination gives a fixed order, so consecutive pages neither
        // overlap nor skip rows.
        productRows = productRows.OrderBy(row => row.ProductId).ThenBy(row => row.CombinationId);

        // TotalCount is the number of matching rows before paging, not the number of products
        // returned.
        var pagedRows = await productRows.ToPagedListAsync(pageIndex, pageSize);
        // Loads every product on the page in one call instead of one call per row; Distinct is
        // needed because several combination rows share a product id.
        var productsById = (await _productService.GetProductsByIdsAsync(
                pagedRows.Select(row => row.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);

        var products = new List<BillbeeProduct>();

        foreach (var row in pagedRows)
        {
            // A product or combination that vanished after the row query is skipped, so a page can
            // hold fewer items than pageSize while TotalCount stays unchanged.
            if (!productsById.TryGetValue(row.ProductId, out var product))
                continue;

            ProductAttributeCombination? combination = null;

            if (row.CombinationId > 0)
            {
                combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(row.CombinationId);

                if (combination is null)
                    continue;
            }

            products.Add(await BuildProductAsync(product, combination, store, settings));
        }

        return (products, pagedRows.TotalCount);
    }

    /// <summary>
    /// Parses a Billbee product identifier that can contain either a nop SKU or productId-combinationId.
    /// </summary>
    /// <param name="productIdText">The product identifier sent by Billbee.</param>
    /// <returns>The matched nop product and optional combination.</returns>
    public virtual async Task<(Product? Product, ProductAttributeCombination? Combination)> ParseProductIdAsync(string? productIdText)
    {
        if (string.IsNullOrWhiteSpace(productIdText))
            return (null, null);

        var value = productIdText.Trim();
        // "12-5" splits into two segments and "12" into one; a SKU such as "AB-12-X" yields three
        // segments and goes straight to the SKU lookups.
        var segments = value.Split('-');

        // NumberStyles.None rejects signs, spaces and separators, so "+12" or "1,2" are not read
        // as product ids.
        if (segments.Length <= 2 && int.TryParse(segments[0], NumberStyles.None, CultureInfo.InvariantCulture, out var productId) && productId > 0)
        {
            var combinationId = 0;

            // A second segment that is not a positive integer abandons the id path; with a single
            // segment combinationId stays 0 and the bare product is returned.
            if (segments.Length == 1 || (int.TryParse(segments[1], NumberStyles.None, CultureInfo.InvariantCulture, out combinationId) && combinationId > 0))
            {
                var product = await _productService.GetProductByIdAsync(productId);

                if (product is not null && !product.Deleted)
                {
                    if (combinationId == 0)
                        return (product, null);

                    var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);

                    // The combination must belong to the parsed product; "12-5" where combination
                    // 5 belongs to product 13 falls through to the SKU lookups.
                    if (combination is not null && combination.ProductId == product.Id)
                        return (product, combination);
                }
            }
        }

        // Combination SKUs are checked before product SKUs, so a value used as both resolves to
        // the combination; a numeric value that matched no live product also ends up here.
        var combinationBySku = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(value);

        if (combinationBySku is not null)
        {
            var product = await _productService.GetProductByIdAsync(combinationBySku.ProductId);

            if (product is not null && !product.Deleted)
                return (product, combinationBySku);
        }

        var productBySku = await _productService.GetProductBySkuAsync(value);

        if (productBySku is not null && !productBySku.Deleted)
            return (productBySku, null);

        // Deleted products are never returned from any path.
        return (null, null);
    }

    /// <summary>
    /// Builds one Billbee product row from a nop product and optional combination.
    /// </summary>
    /// <param name="product">The nop product.</param>
    /// <param name="combination">The selected nop attribute combination.</param>
    /// <param name="store">The nop store.</param>
    /// <param name="settings">Billbee integration settings.</param>
    /// <returns>A Billbee-compatible product dictionary.</returns>
    public virtual async Task<BillbeeProduct> BuildProductAsync(
        Product product,
        ProductAttributeCombination? combination,
        Store store,
        BillbeeIntegrationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(product);

        // The current customer feeds the attribute formatter, the attribute price adjustments and
        // the tax calculation.
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        // A missing store or a default language id of 0 passes a null language id to the
        // localization calls.
        var languageId = store?.DefaultLanguageId > 0
            ? store.DefaultLanguageId
            : null as int?;
        var title = await _localizationService.GetLocalizedAsync(product, entity => entity.Name, languageId);

        if (combination is not null)
        {
            var attributeDescription = await _productAttributeFormatter.FormatAttributesAsync(
                product,
                combination.AttributesXml,
                currentCustomer,
                store,
                ", ",
                false,
                false,
                true,
                false,
                false);

            // A non-blank attribute description is made plain text and appended, so a title
            // "Shirt" becomes "Shirt - " followed by that description.
            if (!string.IsNullOrWhiteSpace(attributeDescription))
                title += " - " + BillbeeMappingHelper.ToPlainText(attributeDescription);
        }

        var basePrice = product.Price;

        // An overridden combination price replaces the base price outright and no attribute
        // adjustments are added.
        if (combination?.OverriddenPrice is { } overriddenPrice)
        {
            basePrice = overriddenPrice;
        }
        else if (combination is not null)
        {
            // Without an override, each attribute value's adjustment is computed against
            // product.Price and summed, e.g. 20 + 5 + 2.50 = 27.50.
            var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);

            foreach (var value in values)
            {
                var adjustment = await _priceCalculationService.GetProductAttributeValuePriceAdjustmentAsync(
                    product,
                    value,
                    currentCustomer,
                    store,
                    product.Price);

                basePrice += adjustment;
            }
        }

        // The price is requested including tax; the returned rate is sent as VatRate next to the
        // rounded final price.
        var (finalPrice, vatRate) = await _taxService.GetProductPriceAsync(product, basePrice, true, currentCustomer);

        // Quantity stays null when inventory is not tracked, and also for a bare row of an
        // attribute-managed product, which has no combination to read stock from.
        decimal? quantity = null;

        if (combination is not null && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
            quantity = combination.StockQuantity;
        else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
            quantity = await _productService.GetTotalStockQuantityAsync(product);

        var (weightMeasure, dimensionMeasure) = await GetMeasuresAsync();

        decimal? weight = null;

        // Weight is sent only when positive and a "kg" measure exists; it is converted from the
        // primary weight and rounded to 3 decimals, e.g. 1.23456 becomes 1.235.
        if (product.Weight > decimal.Zero && weightMeasure is not null)
        {
            var convertedWeight = await _measureService.ConvertFromPrimaryMeasureWeightAsync(product.Weight, weightMeasure);
            weight = Math.Round(convertedWeight, 3, MidpointRounding.AwayFromZero);
        }

        var billbeeProduct = new BillbeeProduct
        {
            Id = GetBillbeeProductId(product.Id, combination?.Id ?? 0),
            Title = title,
            Sku = !string.IsNullOrWhiteSpace(combination?.Sku) ? combination.Sku : product.Sku,
            Ean = !string.IsNullOrWhiteSpace(combination?.Gtin) ? combination.Gtin : product.Gtin,
            Price = BillbeeMappingHelper.Round(finalPrice),
            VatRate = vatRate,
            Quantity = quantity,
            Weight = weight,
            LengthCm = await ToCentimetersAsync(product.Length, dimensionMeasure),
            WidthCm = await ToCentimetersAsync(product.Width, dimensionMeasure),
            HeightCm = await ToCentimetersAsync(product.Height, dimensionMeasure)
        };

        var manufacturers = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, true);
        // The first returned manufacturer mapping is treated as the product's manufacturer.
        var primaryManufacturer = manufacturers.FirstOrDefault();

        if (primaryManufacturer is not null)
        {
            var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(primaryManufacturer.ManufacturerId);
            billbeeProduct.Manufacturer = manufacturer?.Name;
        }

        // A blank manufacturer name is normalized to null rather than sent as an empty string.
        billbeeProduct.Manufacturer = string.IsNullOrWhiteSpace(billbeeProduct.Manufacturer)
            ? null
            : billbeeProduct.Manufacturer;

        billbeeProduct.IsDigital = product.IsDownload;

        // Descriptions are localized with the same language id as the title and exported only when
        // the setting is on.
        if (settings.ExportProductDescriptions)
        {
            billbeeProduct.ShortDescription = await _localizationService.GetLocalizedAsync(
                product,
                entity => entity.ShortDescription,
                languageId);

            billbeeProduct.Description = await _localizationService.GetLocalizedAsync(
                product,
                entity => entity.FullDescription,
                languageId);
        }

        // Pictures are read per product, so every combination of a product carries the same
        // images, capped at MaxProductImages.
        var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, BillbeeIntegrationDefaults.MaxProductImages);

        for (var index = 0; index < pictures.Count; index++)
        {
            var imageUrl = await _pictureService.GetPictureUrlAsync(pictures[index].Id, 0, false);

            // The first picture is flagged default and positions are 1-based, assigned before
            // blank URLs are filtered out.
            billbeeProduct.Images.Add(new BillbeeProductImage
            {
                Url = imageUrl,
                IsDefault = index == 0,
                Position = index + 1
            });
        }

        // Removing blank URLs after numbering can leave gaps in Position and can drop the image
        // flagged as default.
        billbeeProduct.Images = billbeeProduct.Images.Where(image => !string.IsNullOrWhiteSpace(image.Url)).ToList();

        // The combination's manufacturer part number takes precedence when non-blank.
        var manufacturerPartNumber = !string.IsNullOrWhiteSpace(combination?.ManufacturerPartNumber)
            ? combination.ManufacturerPartNumber
            : product.ManufacturerPartNumber;

        if (!string.IsNullOrWhiteSpace(manufacturerPartNumber))
        {
            // CustomFields is only assigned when a part number exists; otherwise it keeps whatever
            // BillbeeProduct initializes it to.
            billbeeProduct.CustomFields = new Dictionary<string, string>
            {
                ["manufacturerPartNumber"] = manufacturerPartNumber
            };
        }

        return billbeeProduct;
    }

    protected virtual async Task<(MeasureWeight? Weight, MeasureDimension? Dimension)> GetMeasuresAsync()
    {
        // Runs the two measure lookups at most once per builder instance, even when they return
        // null.
        if (!_measuresLoaded)
        {
            // If the "kg" or "meters" measure is not configured, the lookup result is null and
            // weight or dimensions are left out of every product.
            _weightMeasure = await _measureService.GetMeasureWeightBySystemKeywordAsync("kg");
            _dimensionMeasure = await _measureService.GetMeasureDimensionBySystemKeywordAsync("meters");
            _measuresLoaded = true;
        }

        return (_weightMeasure, _dimensionMeasure);
    }

    protected virtual async Task<decimal?> ToCentimetersAsync(decimal value, MeasureDimension? meter)
    {
        // Zero or negative dimensions, or no meter measure, produce null instead of a 0 cm value.
        if (value <= decimal.Zero || meter is null)
            return null;

        var converted = await _measureService.ConvertFromPrimaryMeasureDimensionAsync(value, meter);
        // The value is converted from the primary dimension to meters, then multiplied by 100 and
        // rounded to 2 decimals, e.g. 0.45678 m becomes 45.68 cm.
        return Math.Round(converted * 100, 2, MidpointRounding.AwayFromZero);
    }
}
