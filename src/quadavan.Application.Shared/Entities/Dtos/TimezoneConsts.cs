namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Name length limits of a time zone (as TimezoneForEditDto's StringLength(100, MinimumLength = 1)).
    /// </summary>
    public class TimezoneConsts
    {
        public const int MinNameLength = 1;
        public const int MaxNameLength = 100;

        public const string NameMinLengthError = "The Name must be at least 1 character long.";
        public const string NameMaxLengthError = "The Name must be at most 100 characters long.";
    }
}
