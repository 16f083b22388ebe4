using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Accepts only a value that the given enum type defines (null passes, as with the other
    /// validation attributes).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class EnumRouteConstraintAttribute : ValidationAttribute
    {
        public Type EnumType { get; }

        public EnumRouteConstraintAttribute(Type enumType)
        {
            EnumType = enumType;
        }

        public override bool IsValid(object value)
        {
            return value == null || Enum.IsDefined(EnumType, value);
        }
    }
}
