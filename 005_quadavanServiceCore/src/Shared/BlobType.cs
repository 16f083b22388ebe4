namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(BlobType) is UserPhoto, so an unset value reads as UserPhoto.
    /// </summary>
    public enum BlobType
    {
        UserPhoto = 0,
        UserNotes = 1,
        MapImage = 2,
        CardDesign = 3,
        MapElementStaticImage = 4
    }
}
