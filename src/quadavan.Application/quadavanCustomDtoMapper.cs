/*
 * Registers AutoMapper maps between request and view DTOs, entities and NAC data types on the
 * configuration expression passed to CreateMappings. It must run while that configuration is still
 * being built, before a mapper is created from it. Each CreateMap call adds one direction, and
 * ReverseMap adds the opposite one. Most pairs match members by name, and a few rename or
 * transform single members.
 */
using Abp.AutoMapper;
using System;
using quadavan.Authorization.Users.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan
{
    internal static class quadavanCustomDtoMapper
    {
        /// <summary>
        /// Every map is added to the given configuration, and nothing is returned.
        /// </summary>
        public static void CreateMappings(AutoMapper.IMapperConfigurationExpression configuration)
        {
            configuration.CreateMap<CreateOrEditDeviceDto, Device>().ReverseMap();
            configuration.CreateMap<Device, DeviceDto>();

            configuration.CreateMap<CreateOrEditMELLALIODto, ControllerAccessGroup>().ReverseMap();

            configuration.CreateMap<ControllerAccessGroup, MELLALIOForViewDto>();


            // This map goes one way only, with no map back to CreateOrEditUAGDto, so an edit view
            // comes from the UnifiedAccessGroup to UAGForEditDto map below.
            configuration.CreateMap<CreateOrEditUAGDto, UnifiedAccessGroup>();
            configuration.CreateMap<UnifiedAccessGroup, UAGForViewDto>();
            configuration.CreateMap<UnifiedAccessGroup, UAGForEditDto>();

            configuration.CreateMap<CardHolderEdit, CardHolder>().ReverseMap();
            // IncludeMembers lets the members of the nested CardHolderDto property fill CardHolder
            // members that the outer DTO lacks. For that, AutoMapper needs a map from the
            // property's type to CardHolder.
            configuration.CreateMap<CardHolderForEditDto, CardHolder>().IncludeMembers(s => s.CardHolderDto);

            configuration.CreateMap<CardHolder, CardHolderForViewDto>();
            configuration.CreateMap<WmsCredential, CredentialForViewDto>();

            configuration.CreateMap<WmsCredential, CreateOrEditCredentialDto>().ReverseMap();




            configuration.CreateMap<Department, DepartmentEditDto>().ReverseMap();
            configuration.CreateMap<Department, DepartmentForViewDto>();

            configuration.CreateMap<CreateOrEditCustomFieldDto, CustomField>().ReverseMap();
            configuration.CreateMap<CustomFieldDto, CustomField>().ReverseMap();


            // Both input types map to GetCommonDevicesInput by member name, so either can be
            // turned into one common query object.
            configuration.CreateMap<GetAllCommonsInput, GetCommonDevicesInput>() ;
            configuration.CreateMap<GetControllerCommonsInput, GetCommonDevicesInput>() ;
            
            // One UmsDeviceConfigCommon source feeds three different DTOs, and none of them maps
            // back.
            configuration.CreateMap<UmsDeviceConfigCommon, DoorGroupForViewDto>();
            configuration.CreateMap<UmsDeviceConfigCommon, FloorGroupForViewDto>();
            configuration.CreateMap<UmsDeviceConfigCommon, CreateOrEditDoorGroupDto>();


            configuration.CreateMap<CreateOrEditSiteDto, Site>().ReverseMap();
            
            configuration.CreateMap<CreateOrEditRegionDto, Region>().ReverseMap();
            configuration.CreateMap<Region, RegionDto>();
            // No direct Region to RegionControlDto map is registered here, so a Region reaches
            // RegionControlDto through RegionDto in two map calls.
            configuration.CreateMap<RegionDto, RegionControlDto>();


           
            configuration.CreateMap<UserListDto, UserControlDto>();




            // NAC mappers
            configuration.CreateMap<NacInputMappingDto, NacInputMappingData>();
            // All eight NAC maps go from DTO to data object only.
            configuration.CreateMap<NacOutputMappingDto, NacOutputMappingData>();
            configuration.CreateMap<NacRegionDto, NacRegionData>();
            configuration.CreateMap<NacAssignedRasDto, NacAssignedRasData>();
            configuration.CreateMap<NacAssignedDgpDto, NacAssignedDgpData>();
            configuration.CreateMap<NacAlarmControlLevelDto, NacAlarmControlLevelData>();
            configuration.CreateMap<NacLiftControlLevelDto, NacLiftControlLevelData>();
            configuration.CreateMap<NacDoorLiftReaderDto, NacDoorLiftReaderData>();


            configuration.CreateMap<CreateOrEditCredGroupDto, CredentialGroup>().ReverseMap();


            configuration.CreateMap<AlarmResponse, AlarmResponseEditDto>().ReverseMap();
            configuration.CreateMap<AlarmResponse, AlarmResponseForViewDto>();

            configuration.CreateMap<AlarmHeader, AlarmEditDto>();
            configuration.CreateMap<AlarmTransaction, AlarmTransactionDto>();
            configuration.CreateMap<CCatEventInfo, EventCatDto>();
            configuration.CreateMap<EventCatDto, EventCategory>();

            // Note fills Device.Description. Because MapFrom uses a plain member, ReverseMap
            // inverts it, so Description flows back into Note.
            configuration.CreateMap<CreateOrEditAutomationDto, Device>()
                .ForMember(d => d.Description, s => s.MapFrom(x => x.Note))
                .ReverseMap();

            configuration.CreateMap<AutomationActionDto, AutomationAction>().ReverseMap();
            // ApiType goes to Device.Type, and the explicit reverse ForMember maps Type back into
            // ApiType when a Device is mapped to the DTO.
            configuration.CreateMap<CreateOrEditApiDto, Device>()
                .ForMember(d => d.Type, s => s.MapFrom(x => x.ApiType))
                .ReverseMap()
                .ForMember(s => s.ApiType, d => d.MapFrom(x => x.Type));

            // Each ForMember pairs members with the same name, so the result matches name-based
            // mapping. ReverseMap copies those members back into DeviceAssetDto.
            configuration.CreateMap<DeviceAssetDto, Device>()
                .ForMember(d => d.AssetType, s => s.MapFrom(x => x.AssetType))
                .ForMember(d => d.LastServiced, s => s.MapFrom(x => x.LastServiced))
                .ForMember(d => d.NextServiceDue, s => s.MapFrom(x => x.NextServiceDue))
                .ForMember(d => d.Manufacturer, s => s.MapFrom(x => x.Manufacturer))
                .ForMember(d => d.ModelPartNumber, s => s.MapFrom(x => x.ModelPartNumber))
                .ForMember(d => d.Description, s => s.MapFrom(x => x.Description))
                .ForMember(d => d.InstalledBy, s => s.MapFrom(x => x.InstalledBy))
                .ReverseMap()
                ;

            configuration.CreateMap<CreateOrEditAutomationTriggerDto, AutomationTrigger>()
                .ReverseMap();

            // ExtraParameters is stored as a JSON string. The cast chooses the Serialize overload
            // that takes options, and null means the default serializer options.
            configuration.CreateMap<CreateOrEditAutomationActionDto, AutomationAction>()
                .ForMember(d => d.ExtraParameters,
                    s => s.MapFrom(x => System.Text.Json.JsonSerializer.Serialize(x.ExtraParameters, (System.Text.Json.JsonSerializerOptions)null)))
                .ReverseMap();

            // EventCatDto is reached from both CCatEventInfo and AutomationEventDto, and it maps
            // on to EventCategory.
            configuration.CreateMap<AutomationEventDto, EventCatDto>();

            configuration.CreateMap<CreateOrEditMapElementDto, MapElement>().ReverseMap();



        }
    }
}
