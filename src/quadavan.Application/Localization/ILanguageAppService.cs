using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.Localization.Dto;

namespace quadavan.Localization
{
    /// <summary>
    /// Language texts stored in the database (CustomFieldsAppService writes the labels of custom fields through it).
    /// </summary>
    public interface ILanguageAppService : IApplicationService
    {
        Task UpdateLanguageText(UpdateLanguageTextInput input);
    }
}
