/*
 * Chat feature names; the two narrower features extend the App.ChatFeature key with one more
 * segment.
 */
namespace quadavan.Features
{
    public static class AppFeatures
    {
        public const string ChatFeature = "App.ChatFeature";
        public const string TenantToTenantChatFeature = "App.ChatFeature.TenantToTenant";
        public const string TenantToHostChatFeature = "App.ChatFeature.TenantToHost";
    }
}
