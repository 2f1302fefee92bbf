/*
 * AutoMapper profile that copies plugin settings into the admin configuration model and copies
 * edited model values back. On the way in, it ignores model fields that have no settings
 * counterpart.
 */
using AutoMapper;
using MelveVo.Plugin.Tax.MultipleTaxes.Models;
using Nop.Core.Infrastructure.Mapper;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Mapper
{
    public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
    {
        public int Order => 0;

        public AdminMapperConfiguration()
        {
            CreateMap<MultipleTaxesSettings, ConfigurationModel>()
                .ForMember(dest => dest.DisplayTaxRates, mo => mo.Ignore())
                .ForMember(dest => dest.DisplayTaxRates_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.StoreUrl, mo => mo.Ignore())
                .ForMember(dest => dest.IsRegisted, mo => mo.Ignore())
                .ForMember(dest => dest.ActiveStoreScopeConfiguration, mo => mo.Ignore())
                .ForMember(dest => dest.CustomProperties, mo => mo.Ignore());
            // Version is ignored so that saving the form never overwrites the stored settings
            // version.
            CreateMap<ConfigurationModel, MultipleTaxesSettings>().ForMember(dest => dest.Version, mo => mo.Ignore());
        }
    }
}
