using Abp.Configuration.Startup;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Reflection.Extensions;

namespace quadavan.Localization
{
    public static class quadavanLocalizationConfigurer
    {
        /// <summary>
        /// Adds the "quadavan" source: the XML files embedded from Localization/quadavan (quadavan.xml is the default culture).
        /// A key the files do not hold reads as its name in words ("AlarmEvents" as "Alarm events"), so the files hold
        /// only the texts that differ from that.
        /// </summary>
        public static void Configure(ILocalizationConfiguration localizationConfiguration)
        {
            localizationConfiguration.HumanizeTextIfNotFound = true;
            localizationConfiguration.WrapGivenTextIfNotFound = false;
            localizationConfiguration.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    quadavanConsts.LocalizationSourceName,
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        typeof(quadavanLocalizationConfigurer).GetAssembly(),
                        "quadavan.Localization.quadavan"
                    )
                )
            );
        }
    }
}
