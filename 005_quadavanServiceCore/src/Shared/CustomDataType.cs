namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(CustomDataType) is Text, so an unset value reads as Text.
    /// </summary>
    public enum CustomDataType
    {
        Text = 0,
        Number = 1,
        DateOnly = 2,
        License = 3,
        DateRange = 4
    }
}
