using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Any;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace quadavan.Web.Startup
{
    /// <summary>
    /// Specifies the schema filter.
    /// </summary>
    class EnumSchemaFilter : ISchemaFilter
    {
        /// <summary>
        /// Specifies to apply additional schema filters.
        /// </summary>
        /// <param name="model">The schema.</param>
        /// <param name="context">The schema filter context.</param>
        public void Apply(OpenApiSchema model, SchemaFilterContext context)
        {
            // Enum values are exposed as "number - name" strings; a member with value 2 named
            // Offline becomes "2 - Offline".
            if (context.Type.IsEnum)
            {
                model.Enum.Clear();
                Enum.GetNames(context.Type)
                    .ToList()
                    .ForEach(name => model.Enum.Add(new OpenApiString($"{Convert.ToInt64(Enum.Parse(context.Type, name))} - {name}")));
            }
        }
    }
}
