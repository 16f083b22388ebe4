/*
 * Defines the chat features that editions and tenants can switch on. ChatFeature is a top-level
 * checkbox with two child checkboxes, one for tenant-to-tenant chat and one for tenant-to-host
 * chat. All three are off by default, and their display names come from the application's
 * localization source.
 */
using Abp.Application.Features;
using Abp.Localization;
using Abp.UI.Inputs;

namespace quadavan.Features
{
    public class AppFeatureProvider : FeatureProvider
    {
        public override void SetFeatures(IFeatureDefinitionContext context)
        {
            // ABP feature values are strings, so the default is the text "false", which the
            // checkbox input shows as unchecked.
            var chatFeature = context.Create(
                AppFeatures.ChatFeature,
                defaultValue: "false",
                displayName: L("ChatFeature"),
                inputType: new CheckboxInputType()
            );

            // Both chat kinds are created as children of chatFeature, so ABP places them under the
            // chat switch.
            chatFeature.CreateChildFeature(
                AppFeatures.TenantToTenantChatFeature,
                defaultValue: "false",
                displayName: L("TenantToTenantChatFeature"),
                inputType: new CheckboxInputType()
            );

            chatFeature.CreateChildFeature(
                AppFeatures.TenantToHostChatFeature,
                defaultValue: "false",
                displayName: L("TenantToHostChatFeature"),
                inputType: new CheckboxInputType()
            );
        }

        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, quadavanConsts.LocalizationSourceName);
        }
    }
}
