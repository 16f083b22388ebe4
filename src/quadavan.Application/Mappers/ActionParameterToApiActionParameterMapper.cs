using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Riok.Mapperly.Abstractions;
using Abp.Mapperly;
using quadavan.ServiceCore.Shared;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ActionParameterToApiActionParameterMapper : MapperBase<ActionParameter, ApiActionParameter>
    {
        public override ApiActionParameter Map(ActionParameter source)
        {
            return MapInternal(source);
        }

        public override void Map(ActionParameter source, ApiActionParameter destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiActionParameter MapInternal(global::quadavan.ServiceCore.Shared.ActionParameter? source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.ServiceCore.Shared.ApiActionParameter();
            target.ActionParameterType = source.ActionParameterType;
            target.ResourceText = source.ResourceText;
            target.Value = source.Value;
            target.Default = source.Default;
            target.UnitText = source.UnitText;
            target.PlaceholderText = source.PlaceholderText;
            target.Selections = source.Selections;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(global::quadavan.ServiceCore.Shared.ActionParameter source, global::quadavan.ServiceCore.Shared.ApiActionParameter destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.ActionParameterType = source.ActionParameterType;
            destination.ResourceText = source.ResourceText;
            destination.Value = source.Value;
            destination.Default = source.Default;
            destination.UnitText = source.UnitText;
            destination.PlaceholderText = source.PlaceholderText;
            destination.Selections = source.Selections;
        }
    }
}
