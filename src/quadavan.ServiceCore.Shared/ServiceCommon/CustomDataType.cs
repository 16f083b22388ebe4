/*
 * Custom data kinds with explicit values 0–4; Text, at 0, is the default.
 */
namespace quadavan.ServiceCommon
{
    public enum CustomDataType
    {
        Text = 0,
        Number = 1,
        DateOnly = 2,
        License = 3,
        DateRange = 4
    }
}
