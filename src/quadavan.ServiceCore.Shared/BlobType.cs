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
        MapElementStaticImage = 4,
        // Named by the callers (values chosen here).
        CardHolderImage = 5,
        CardHolderPhoto = 6,
        Departments = 7,
        Note = 8,
        Photo = 9,
        PhotoIdData = 10,
        StaticImage = 11,
        Card_Image = 12,
        Card_Note = 13,
        PhotoImage = 14,
        // Other spellings of the members above, named by the callers.
        Notes = Note,
    }
}
