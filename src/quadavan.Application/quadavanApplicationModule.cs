/*
 * Hooks the application layer into ABP. DependsOn names the modules this one builds on.
 * PreInitialize adds authorization providers and AutoMapper configurators, and Initialize
 * registers this assembly's types by convention. The configurators are only collected here; each
 * is a callback that receives the mapper configuration when AutoMapper is set up, so the maps
 * exist only after that point.
 */
using quadavan.Authorization;
using Abp.AutoMapper;
using Abp.Configuration.Startup;
using Abp.Localization;
using Abp.Modules;
using Abp.Reflection.Extensions;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan;

[DependsOn(
    typeof(quadavanApplicationSharedModule),
    typeof(AbpAutoMapperModule),
    typeof(quadavanServiceModule),
    typeof(quadavanCoreModule))]
public class quadavanApplicationModule : AbpModule
{
    public override void PreInitialize()
    {
        
        Configuration.Authorization.Providers.Add<AppAuthorizationProvider>();

       
        // CustomDtoMapper.CreateMappings is passed as a callback and is not called here.
        Configuration.Modules.AbpAutoMapper().Configurators.Add(CustomDtoMapper.CreateMappings);

        Configuration.Modules.AbpAutoMapper().Configurators.Add(x =>
        {
            x.CreateMap<GetLordavoDevicesInput, GetWmsDevicesForControlInput>();
        });
        
        Configuration.Modules.AbpAutoMapper().Configurators.Add(x => {
            x.CreateMap<ThirtPartyStatusRangeDto, StatusRangeDto>();
        });

        Configuration.Modules.AbpAutoMapper().Configurators.Add(x => {
            // CredentialId, SiteId and RegionId feed ParentIdFilter, SiteIdFilter and
            // RegionIdFilter; other members map by matching names.
            x.CreateMap<GetCredentialControllersInput, GetWmsDevicesInput>()
                .ForMember(dest => dest.ParentIdFilter, opt => opt.MapFrom(src => src.CredentialId))
                .ForMember(dest => dest.SiteIdFilter, opt => opt.MapFrom(src => src.SiteId))
                .ForMember(dest => dest.RegionIdFilter, opt => opt.MapFrom(src => src.RegionId));
        });

        // Adds a second authorization provider and a second mapper, followed by the same three
        // inline maps as above.
        LordavoPreInitialize();
    }

    public override void Initialize()
    {
        // Registers the classes in this assembly with the IoC container by convention, for example
        // ISingletonDependency types such as DbBackupWorker as singletons.
        IocManager.RegisterAssemblyByConvention(typeof(quadavanApplicationModule).GetAssembly());
    }

    private void LordavoPreInitialize()
    {

        Configuration.Authorization.Providers.Add<AppAuthProviderExtension>();
        
        Configuration.Modules.AbpAutoMapper().Configurators.Add(quadavanCustomDtoMapper.CreateMappings);
        
        Configuration.Modules.AbpAutoMapper().Configurators.Add(x => {
            x.CreateMap<GetLordavoDevicesInput, GetWmsDevicesForControlInput>();
        });
        
        Configuration.Modules.AbpAutoMapper().Configurators.Add(x => {
            x.CreateMap<ThirtPartyStatusRangeDto, StatusRangeDto>();
        });

        Configuration.Modules.AbpAutoMapper().Configurators.Add(x => {
            x.CreateMap<GetCredentialControllersInput, GetWmsDevicesInput>()
                .ForMember(dest => dest.ParentIdFilter, opt => opt.MapFrom(src => src.CredentialId))
                .ForMember(dest => dest.SiteIdFilter, opt => opt.MapFrom(src => src.SiteId))
                .ForMember(dest => dest.RegionIdFilter, opt => opt.MapFrom(src => src.RegionId));
        });

    }
}
