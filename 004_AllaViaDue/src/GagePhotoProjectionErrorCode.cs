/*
 * Photo projection error codes; MultiplePrimaryPhotos, being zero, is also the enum default.
 */
namespace AllaVia.Due;

public enum GagePhotoProjectionErrorCode
{
    MultiplePrimaryPhotos = 0
}
