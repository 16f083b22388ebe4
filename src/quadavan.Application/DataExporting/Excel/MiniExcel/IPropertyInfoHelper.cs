/*
 * Declares a transient service that converts the value of one property on an item, with an
 * optional caller-supplied delegate for complex types.
 */
using System;
using System.Reflection;
using Abp.Dependency;

namespace quadavan.DataExporting.Excel.MiniExcel
{
    public interface IPropertyInfoHelper : ITransientDependency
    {
        object GetConvertedPropertyValue(PropertyInfo property, object item,
            Func<System.Reflection.PropertyInfo, object, object> handleComplexTypes = null);
    }
}
