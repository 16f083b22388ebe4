/*
 * Kinds of stored binary content, numbered by position from UserPhoto at 0 to
 * MapElementStaticImage at 4.
 */
namespace quadavan.ServiceCore.Shared;

public enum BlobType
{
    UserPhoto, UserNotes, MapImage, CardDesign, MapElementStaticImage
}
