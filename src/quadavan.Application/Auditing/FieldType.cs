/*
 * Declares two audit field kinds, FLAGS and ENUMS.
 */
namespace quadavan.Auditing
{
    public enum FieldType
        {
            FLAGS,
            ENUMS
        }
}
