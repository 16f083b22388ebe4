using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Riok.Mapperly.Abstractions;
using Abp.Mapperly;
using quadavan.ServiceCore.Shared;

namespace quadavan.Mappers
{
    [Mapper, UseStaticMapper(typeof(ActionParameterToApiActionParameterMapper))]
    public partial class CommandActionToApiCommandActionMapper : MapperBase<CommandAction, ApiCommandAction>
    {
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        public override ApiCommandAction Map(CommandAction source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.ServiceCore.Shared.ApiCommandAction();
            target.ControlCommand = source.ControlCommand;
            if (source.ExtraParameters != null)
            {
                target.ExtraParameters = MapToListOfApiActionParameter(source.ExtraParameters);
            }
            else
            {
                target.ExtraParameters = null;
            }

            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(CommandAction source, ApiCommandAction destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.ControlCommand = source.ControlCommand;
            if (source.ExtraParameters != null)
            {
                destination.ExtraParameters = MapToListOfApiActionParameter(source.ExtraParameters);
            }
            else
            {
                destination.ExtraParameters = null;
            }
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiActionParameter MapActionParameter(ActionParameter source)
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
        private List<ApiActionParameter> MapToListOfApiActionParameter(ICollection<ActionParameter> source)
        {
            var list = new List<ApiActionParameter>(source.Count);
            foreach (var item in source)
            {
                list.Add(MapActionParameter(item));
            }

            return list;
        }
    }
}
