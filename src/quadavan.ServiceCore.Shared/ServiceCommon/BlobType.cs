/*
 * Kinds of stored binary content, numbered by position from UserPhoto at 0.
 */
namespace quadavan.ServiceCommon
{
    public enum BlobType
    {
        UserPhoto,
        UserNotes,
        MapImage,
        CardDesign,
        MapElementStaticImage,
    }
}
