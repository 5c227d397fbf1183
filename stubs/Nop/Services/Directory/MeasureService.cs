// Stand-in for nopCommerce (the host program): weight and dimension units. Written from the plug-in's callers.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface IMeasureService
{
    Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);

    Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);

    /// <summary>
    /// Converts a weight in the primary unit to the unit; Ratio is the unit's amount per primary unit.
    /// </summary>
    Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight);

    /// <summary>
    /// Converts a dimension in the primary unit to the unit; Ratio is the unit's amount per primary unit.
    /// </summary>
    Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension);
}

public class MeasureService(IRepository<MeasureWeight> measureWeightRepository,
    IRepository<MeasureDimension> measureDimensionRepository) : IMeasureService
{
    public virtual async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
        => (await measureWeightRepository.GetAllAsync(query => query.Where(measure => measure.SystemKeyword == systemKeyword))).FirstOrDefault();

    public virtual async Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
        => (await measureDimensionRepository.GetAllAsync(query => query.Where(measure => measure.SystemKeyword == systemKeyword))).FirstOrDefault();

    public virtual Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight)
        => Task.FromResult(targetMeasureWeight.Ratio == decimal.Zero ? value : value * targetMeasureWeight.Ratio);

    public virtual Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension)
        => Task.FromResult(targetMeasureDimension.Ratio == decimal.Zero ? value : value * targetMeasureDimension.Ratio);
}
