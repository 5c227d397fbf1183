// Stand-in for nopCommerce (the host program): product pictures and their URLs. Written from the plug-in's callers.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public interface IPictureService
{
    /// <summary>
    /// The product's pictures in display order, at most recordsToReturn of them (0: all).
    /// </summary>
    Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);

    /// <summary>
    /// The picture's URL under the store: images/thumbs/{id:0000000}_{seo name}[_{size}].{extension};
    /// for a missing picture the default image, or empty.
    /// </summary>
    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true);
}

public class PictureService(IRepository<Picture> pictureRepository,
    IRepository<ProductPicture> productPictureRepository,
    IWebHelper webHelper) : IPictureService
{
    public virtual async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
        => await pictureRepository.GetAllAsync(query =>
        {
            var pictures = from picture in query
                join productPicture in productPictureRepository.Table on picture.Id equals productPicture.PictureId
                where productPicture.ProductId == productId
                orderby productPicture.DisplayOrder, productPicture.Id
                select picture;

            return recordsToReturn > 0 ? pictures.Take(recordsToReturn) : pictures;
        });

    public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true)
    {
        var picture = pictureId > 0 ? await pictureRepository.GetByIdAsync(pictureId) : null;
        if (picture is null)
            return showDefaultPicture ? $"{webHelper.GetStoreLocation()}images/default-image.png" : string.Empty;

        var extension = picture.MimeType?.Split('/').LastOrDefault() ?? "jpeg";
        var seoName = string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : $"_{picture.SeoFilename}";
        var size = targetSize > 0 ? $"_{targetSize}" : string.Empty;

        return $"{webHelper.GetStoreLocation()}images/thumbs/{picture.Id:0000000}{seoName}{size}.{extension}";
    }
}
