using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Localization;
using quadavan.Localization.Dto;

namespace quadavan.Localization
{
    /// <summary>
    /// Writes a language text of the current tenant into AbpLanguageTexts: the row of that language,
    /// source and key is updated, or added when there is none.
    /// </summary>
    public class LanguageAppService : quadavanAppServiceBase, ILanguageAppService
    {
        private readonly IRepository<ApplicationLanguageText, long> _languageTextRepository;

        public LanguageAppService(IRepository<ApplicationLanguageText, long> languageTextRepository)
        {
            _languageTextRepository = languageTextRepository;
        }

        public async Task UpdateLanguageText(UpdateLanguageTextInput input)
        {
            var tenantId = AbpSession.TenantId;
            var text = await _languageTextRepository.FirstOrDefaultAsync(t =>
                t.TenantId == tenantId && t.LanguageName == input.LanguageName && t.Source == input.SourceName && t.Key == input.Key);

            if (text == null)
            {
                await _languageTextRepository.InsertAsync(new ApplicationLanguageText
                {
                    TenantId = tenantId,
                    LanguageName = input.LanguageName,
                    Source = input.SourceName,
                    Key = input.Key,
                    Value = input.Value
                });
                return;
            }

            text.Value = input.Value;
        }
    }
}
