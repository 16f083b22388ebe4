namespace quadavan.Entities
{
    /// <summary>
    /// What the RefId of a BlobData row refers to.
    /// </summary>
    public enum BlobDataType
    {
        Unknown = 0,
        Icon = 1
    }
}
