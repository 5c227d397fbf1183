/*
 * Handles a stock-set request from Billbee. SetStockAsync reads the product reference and stock
 * value through the supplied parameter reader and validates them. It returns early when
 * synchronization is disabled, when the product is unknown or not mapped to the store, or in test
 * mode. Otherwise it takes a per-product lock and calls ApplyAsync, which reloads the product and
 * writes the requested quantity to the attribute combination, a warehouse inventory record or the
 * product itself, depending on the product's inventory method. Every write passes the localized
 * text from GetHistoryMessageAsync, and the text and log level from ApplyAsync become the returned
 * action result.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Stores;
using System.Globalization;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

/// <summary>
/// Sets stock from Billbee requests
/// </summary>
public class BillbeeStockService(
    BillbeeProductBuilder productBuilder,
    ILocalizationService localizationService,
    ILocker locker,
    IProductAttributeService productAttributeService,
    IProductService productService,
    IStoreMappingService storeMappingService,
    LocalizationSettings localizationSettings) : IBillbeeStockService
{
    /// <summary>
    /// Gets translated history text
    /// </summary>
    /// <param name="quantity">Current quantity</param>
    /// <returns>History text</returns>
    protected virtual async Task<string> GetHistoryMessageAsync(int quantity)
    {
        // The default admin language is used only when its id is positive; otherwise the resource
        // is fetched through the overload without a language id.
        var text = localizationSettings.DefaultAdminLanguageId > 0
            ? await localizationService.GetResourceAsync(BillbeeIntegrationDefaults.Locales.StockHistory, localizationSettings.DefaultAdminLanguageId)
            : await localizationService.GetResourceAsync(BillbeeIntegrationDefaults.Locales.StockHistory);

        // The resource is a composite format string whose {0} receives the quantity; if the text
        // has no placeholder, it is returned unchanged.
        return string.Format(text, quantity);
    }

    /// <summary>
    /// Applies stock value
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="quantity">Requested stock quantity</param>
    /// <returns>Result text and log level</returns>
    protected virtual async Task<(string Text, BillbeeLogLevel LogLevel)> ApplyAsync(
        Product product,
        ProductAttributeCombination? combination,
        BillbeeIntegrationSettings settings,
        int quantity)
    {
        // The product is reloaded by id so that the stored quantities compared below are read
        // inside the lock; if the lookup returns null, the instance passed in is kept.
        product = await productService.GetProductByIdAsync(product.Id) ?? product;

        // The history text is built once before the switch and shared by whichever branch writes
        // stock.
        var message = await GetHistoryMessageAsync(quantity);
        switch (product.ManageInventoryMethod)
        {
            // Products that do not track stock are left untouched, and this is reported as
            // information rather than a warning.
            case ManageInventoryMethod.DontManageStock:
                return (BillbeeIntegrationDefaults.StockResults.IgnoredByManageInventoryMethod, BillbeeLogLevel.Information);
            case ManageInventoryMethod.ManageStockByAttributes:
                // Per-attribute stock can only be set through a combination, so a reference that
                // resolved to the bare product is rejected with a warning.
                if (combination == null)
                    return (BillbeeIntegrationDefaults.StockResults.MissingProductAttributes, BillbeeLogLevel.Warning);

                combination = await productAttributeService.GetProductAttributeCombinationByIdAsync(combination.Id) ?? combination;
                // The history entry needs the change rather than the absolute value. For example,
                // stored 5 and requested 8 give a delta of 3, which is logged with the new
                // quantity 8.
                var combinationDelta = quantity - combination.StockQuantity;
                if (combinationDelta == 0)
                    return ($"{BillbeeIntegrationDefaults.StockResults.ProcessedPrefix} {quantity}{BillbeeIntegrationDefaults.StockResults.ProcessedSuffix}", BillbeeLogLevel.Information);

                combination.StockQuantity = quantity;
                await productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                await productService.AddStockQuantityHistoryEntryAsync(
                    product,
                    combinationDelta,
                    quantity,
                    warehouseId: 0,
                    message,
                    combination.Id);

                // The old value is rebuilt as quantity minus delta, for example 8 - 3 = 5.
                return ($"Attribute combination {combination.Id}: {quantity - combinationDelta} -> {quantity}{BillbeeIntegrationDefaults.StockResults.ProcessedSuffix}", BillbeeLogLevel.Information);
            case ManageInventoryMethod.ManageStock:
                if (product.UseMultipleWarehouses)
                {
                    var productWarehouseInventories = await productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);
                    // The configured warehouse is used only when its id is positive and a record
                    // for it exists; otherwise the fallback below applies.
                    ProductWarehouseInventory? inventory = settings.StockWarehouseId <= 0
                        ? null
                        : productWarehouseInventories.FirstOrDefault(item => item.WarehouseId == settings.StockWarehouseId);

                    // The fallback takes the record with the lowest Id, so the same warehouse is
                    // chosen on every request.
                    inventory ??= productWarehouseInventories.OrderBy(item => item.Id).FirstOrDefault();
                    if (inventory == null)
                        return (BillbeeIntegrationDefaults.StockResults.MissingWarehouseRecord, BillbeeLogLevel.Warning);

                    // The Billbee value is treated as available stock, meaning stock minus
                    // reserved. Stock 10 with 2 reserved gives 8 available; a request of 5 gives a
                    // change of -3, so stock becomes 7 and 5 remain available.
                    var availableQuantity = inventory.StockQuantity - inventory.ReservedQuantity;
                    var warehouseChange = quantity - availableQuantity;
                    if (warehouseChange == 0)
                        return ($"Warehouse {inventory.WarehouseId}: {BillbeeIntegrationDefaults.StockResults.ProcessedPrefix} {quantity}{BillbeeIntegrationDefaults.StockResults.ProcessedSuffix}", BillbeeLogLevel.Information);

                    inventory.StockQuantity += warehouseChange;
                    await productService.UpdateProductWarehouseInventoryAsync(inventory);
                    await productService.AddStockQuantityHistoryEntryAsync(
                        product,
                        warehouseChange,
                        inventory.StockQuantity,
                        inventory.WarehouseId,
                        message);

                    return ($"Warehouse {inventory.WarehouseId}: {availableQuantity} -> {quantity}; available: {inventory.StockQuantity}; reserved: {inventory.ReservedQuantity}", BillbeeLogLevel.Information);
                }

                // Without multiple warehouses, ManageStock falls through to the product-level
                // update below.
                break;
        }

        // This path runs for ManageStock without multiple warehouses and for any inventory method
        // value not handled above.
        var productChange = quantity - product.StockQuantity;
        if (productChange == 0)
            return ($"{BillbeeIntegrationDefaults.StockResults.ProcessedPrefix} {quantity}{BillbeeIntegrationDefaults.StockResults.ProcessedSuffix}", BillbeeLogLevel.Information);

        // AdjustInventoryAsync receives the difference, not the target, and an empty attributes
        // string because no combination applies here.
        await productService.AdjustInventoryAsync(product, productChange, string.Empty, message);
        return ($"{quantity - productChange} -> {quantity}{BillbeeIntegrationDefaults.StockResults.ProcessedSuffix}", BillbeeLogLevel.Information);
    }

    /// <summary>
    /// Sets stock from Billbee request
    /// </summary>
    /// <param name="store">Store</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="getParameter">Parameter reader</param>
    /// <returns>Billbee action result</returns>
    public virtual async Task<BillbeeActionResult> SetStockAsync(Store store, BillbeeIntegrationSettings settings, Func<string, string?> getParameter)
    {
        // The value is trimmed first, so a whitespace-only reference counts as missing and yields
        // 400.
        var productIdText = getParameter(BillbeeIntegrationDefaults.Parameters.ProductId)?.Trim();
        if (string.IsNullOrWhiteSpace(productIdText))
            return BillbeeActionResult.Error(400, BillbeeIntegrationDefaults.Messages.MissingParameter, BillbeeLogLevel.Warning);

        // The product reference is attached to this error so that the failed request can still be
        // matched to a product.
        if (!BillbeeMappingHelper.TryParseDecimal(getParameter(BillbeeIntegrationDefaults.Parameters.StockValue), out var rawQuantity))
        {
            var invalidResult = BillbeeActionResult.Error(400, BillbeeIntegrationDefaults.Messages.InvalidStockValue, BillbeeLogLevel.Warning);
            invalidResult.ProductRef = productIdText;
            return invalidResult;
        }

        // The value is floored before it is clamped to the int range, so the cast cannot overflow.
        // For example, 7.9 becomes 7 and -0.5 becomes -1.
        var quantity = (int)Math.Clamp(Math.Floor(rawQuantity), int.MinValue, int.MaxValue);
        // The summary formats the number with invariant culture, independent of the server locale.
        var summary = $"Schnittstellen-ID: {productIdText}, Bestand: {quantity.ToString(CultureInfo.InvariantCulture)}";

        if (!settings.StockSyncEnabled)
        {
            // Disabled synchronization is still reported as a success, with an explanatory text
            // and no product lookup.
            var disabledResult = BillbeeActionResult.Ok(BillbeeIntegrationDefaults.Messages.Ok, "Stock synchronization is disabled", true);
            disabledResult.ProductRef = productIdText;
            disabledResult.Summary = summary;
            return disabledResult;
        }

        var (product, combination) = await productBuilder.ParseProductIdAsync(productIdText);
        // The store-mapping check is skipped when all stores share one connection. An unauthorized
        // product gets the same 404 as a missing one.
        if (product == null || (!settings.AllStoresInOneConnection && !await storeMappingService.AuthorizeAsync(product, store.Id)))
        {
            var notFoundResult = BillbeeActionResult.Error(404, BillbeeIntegrationDefaults.Messages.ProductNotFound, BillbeeLogLevel.Warning);
            notFoundResult.ProductRef = productIdText;
            notFoundResult.Summary = summary;
            return notFoundResult;
        }

        // Test mode is checked after the lookup, so unknown products still yield 404 while known
        // ones change no stock.
        if (settings.TestMode)
        {
            var testResult = BillbeeActionResult.Ok(BillbeeIntegrationDefaults.Messages.Ok, $"Test mode response for stock {quantity}", true);
            testResult.ProductRef = productIdText;
            testResult.Summary = summary;
            return testResult;
        }

        BillbeeActionResult? result = null;
        // The key contains only the product id, so requests for different combinations of the same
        // product also wait for each other.
        var lockKey = $"{BillbeeIntegrationDefaults.ProductLockPrefix}{product.Id.ToString(CultureInfo.InvariantCulture)}";
        var executed = await locker.PerformActionWithLockAsync(lockKey, BillbeeIntegrationDefaults.LockTime, async () =>
        {
            var applied = await ApplyAsync(product, combination, settings, quantity);
            result = BillbeeActionResult.Ok(BillbeeIntegrationDefaults.Messages.Ok, applied.Text, true);
            result.LogLevel = applied.LogLevel;
        });

        // When the lock is not acquired the action never runs and result stays null, so it is
        // replaced with a 500 error.
        if (!executed)
            result = BillbeeActionResult.Error(500, BillbeeIntegrationDefaults.Messages.StockLocked, BillbeeLogLevel.Warning);

        // At this point result is set, either by the locked action or by the branch above.
        result!.ProductRef = productIdText;
        result.Summary = summary;
        return result!;
    }
}
