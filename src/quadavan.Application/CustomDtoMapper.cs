using AutoMapper;

namespace quadavan
{
    /// <summary>
    /// The template's name of the app's AutoMapper configuration (quadavanApplicationModule adds it first); the
    /// app's maps are those of quadavanCustomDtoMapper.
    /// </summary>
    internal static class CustomDtoMapper
    {
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            quadavanCustomDtoMapper.CreateMappings(configuration);
        }
    }
}
