namespace quadavan
{
    public class quadavanConsts
    {
        /// <summary>
        /// Name of the localization source of the application (the XML source shipped with quadavan.Core).
        /// </summary>
        public const string LocalizationSourceName = "quadavan";

        public const string ConnectionStringName = "Default";

        public const bool MultiTenancyEnabled = true;
    }
}
