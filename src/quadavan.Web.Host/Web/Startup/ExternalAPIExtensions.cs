using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Abp.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using quadavan.Entities;

namespace quadavan.Web.Startup
{
    // /////////////////////EXTERNAL API//////////////////////
    // Simple Class to Clear and repopulate the Schema Type Enum values.
    // This class was created to get around the issue the new Open API package introduced.
    // Since the package got updated the enum Type IDs were getting displayed in the Swagger UI.
    // This class resets the Enums string and integer values back to the original format showing the enums value and int value.

    // Example Output is:
    // example: 1 - easy

    // Where 1 is the Enum value and easy is the string value. 
    // This has no effect on the actual data that is being returned from the API it just changes what the UI used when autogenerating example values.

    internal class __EnumSchemaFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            // Only concrete OpenApiSchema instances for enum types are rewritten. Any other schema
            // passes through unchanged.
            if (!(schema is OpenApiSchema openApiSchema) || !context.Type.IsEnum)
            {
                return;
            }

            openApiSchema.Enum?.Clear();
            var x_enumNames = new JsonArray();
            foreach (var enumValue in Enum.GetNames(context.Type))
            {
                // Convert.ToInt64 accepts any underlying enum type, so byte-backed and long-backed
                // enums print their numbers the same way.
                x_enumNames.Add($"{Convert.ToInt64(Enum.Parse(context.Type, enumValue))} - {enumValue}");
            }
            // A new schema may have no Extensions dictionary, so one is created before x-enumNames
            // is written.
            openApiSchema.Extensions ??= new ConcurrentDictionary<string, IOpenApiExtension>();
            openApiSchema.Extensions["x-enumNames"] = new JsonNodeExtension(x_enumNames);
        }
    }
    // /////////////////////EXTERNAL API//////////////////////

    public class ActionHidingConvention: IActionModelConvention
    {
        public void Apply(ActionModel action)
        {
            // Every action starts hidden from the API explorer and the generated documentation.
            // Only TokenAuth's ApiAuthenticate and LogOut are shown, so any new action stays
            // hidden unless it is listed here.
            action.ApiExplorer.IsVisible = false;
            if (action.Controller.ControllerName == "TokenAuth")
            {
                if (action.ActionName == "ApiAuthenticate")
                {
                    action.ApiExplorer.IsVisible = true;
                }
                else if (action.ActionName == "LogOut")
                {
                    action.ApiExplorer.IsVisible = true;
                }
            }
        }
    }
}
