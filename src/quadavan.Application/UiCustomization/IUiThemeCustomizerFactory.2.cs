/*
 * Declares a factory, registered by ABP as a singleton, that supplies an IUiCustomizer:
 * asynchronously with no argument, or synchronously for a theme name.
 */
using System.Threading.Tasks;
using Abp.Dependency;

namespace quadavan.UiCustomization
{
    public interface IUiThemeCustomizerFactory: ISingletonDependency
    {
        Task<IUiCustomizer> GetCurrentUiCustomizer();
        
        IUiCustomizer GetUiCustomizer(string theme);
    }
}
