using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Riok.Mapperly.Abstractions;
using Abp.Mapperly;
using quadavan.ServiceCore.Shared;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class DeviceControlToApiDeviceControlDtoMapper : MapperBase<DeviceControlDto, ApiDeviceControlDto>
    {
        public override ApiDeviceControlDto Map(DeviceControlDto source)
        {
            return MapInternal(source);
        }

        public override void Map(DeviceControlDto source, ApiDeviceControlDto destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiDeviceControlDto MapInternal(global::quadavan.Entities.Dtos.DeviceControlDto? source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.Entities.Dtos.ApiDeviceControlDto();
            target.Id = source.Id;
            target.ParentId = source.ParentId;
            target.Type = source.Type;
            target.Model = source.Model;
            target.Identity = source.Identity;
            target.DeviceUid = source.DeviceUid;
            target.Address = source.Address;
            target.ParentAddress = source.ParentAddress;
            target.Name = source.Name;
            target.RegionId = source.RegionId;
            target.SiteId = source.SiteId;
            target.SiteName = source.SiteName;
            target.Enabled = source.Enabled;
            target.TypeText = source.TypeText;
            target.Selected = source.Selected;
            target.ParentName = source.ParentName;
            target.Statuses = source.Statuses;
            if (source.SupportCommands != null)
            {
                target.SupportCommands = MapToListOfApiSupportCommandInfo(source.SupportCommands);
            }
            else
            {
                target.SupportCommands = null;
            }

            if (source.SelectedCommand != null)
            {
                target.SelectedCommand = MapToApiCommandAction(source.SelectedCommand);
            }
            else
            {
                target.SelectedCommand = null;
            }

            target.ExtraInfo = source.ExtraInfo;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(global::quadavan.Entities.Dtos.DeviceControlDto source, global::quadavan.Entities.Dtos.ApiDeviceControlDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.ParentId = source.ParentId;
            destination.Type = source.Type;
            destination.Model = source.Model;
            destination.Identity = source.Identity;
            destination.DeviceUid = source.DeviceUid;
            destination.Address = source.Address;
            destination.ParentAddress = source.ParentAddress;
            destination.Name = source.Name;
            destination.RegionId = source.RegionId;
            destination.SiteId = source.SiteId;
            destination.SiteName = source.SiteName;
            destination.Enabled = source.Enabled;
            destination.TypeText = source.TypeText;
            destination.Selected = source.Selected;
            destination.ParentName = source.ParentName;
            destination.Statuses = source.Statuses;
            if (source.SupportCommands != null)
            {
                destination.SupportCommands = MapToListOfApiSupportCommandInfo(source.SupportCommands);
            }
            else
            {
                destination.SupportCommands = null;
            }

            if (source.SelectedCommand != null)
            {
                destination.SelectedCommand = MapToApiCommandAction(source.SelectedCommand);
            }
            else
            {
                destination.SelectedCommand = null;
            }

            destination.ExtraInfo = source.ExtraInfo;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiActionParameter MapActionParameter(quadavan.ServiceCore.Shared.ActionParameter source)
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
        [return: NotNullIfNotNull("source")]
        private ApiSupportCommandInfo MapToApiSupportCommandInfo(quadavan.ServiceCore.Shared.SupportCommandInfo source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.ServiceCore.Shared.ApiSupportCommandInfo();
            target.CommandText = source.CommandText;
            target.Permission = source.Permission;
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
        private List<ApiSupportCommandInfo> MapToListOfApiSupportCommandInfo(ICollection<quadavan.ServiceCore.Shared.SupportCommandInfo> source)
        {
            var list = new List<ApiSupportCommandInfo>(source.Count);
            foreach (var item in source)
            {
                list.Add(MapToApiSupportCommandInfo(item));
            }

            return list;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private ApiCommandAction MapToApiCommandAction(quadavan.ServiceCore.Shared.CommandAction source)
        {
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
        private List<ApiActionParameter> MapToListOfApiActionParameter(ICollection<quadavan.ServiceCore.Shared.ActionParameter> source)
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
