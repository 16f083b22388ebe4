/*
 * Factory registered as a singleton through ABP's ISingletonDependency. It returns the UI
 * customizer for the current theme, or for a theme named by string.
 */
using System.Threading.Tasks;
using Abp.Dependency;

namespace quadavan.UiCustomization;

public interface IUiThemeCustomizerFactory : ISingletonDependency
{
    Task<IUiCustomizer> GetCurrentUiCustomizer();

    IUiCustomizer GetUiCustomizer(string theme);
}
