// Stand-in for the Abp.ZeroCore package (not served here): languages and texts stored in the database.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Localization
{
    [Table("AbpLanguages")]
    public class ApplicationLanguage : FullAuditedEntity<int>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        /// <summary>The culture code, e.g. "en".</summary>
        [Required, StringLength(128)]
        public virtual string Name { get; set; }

        [Required, StringLength(64)]
        public virtual string DisplayName { get; set; }

        [StringLength(128)]
        public virtual string Icon { get; set; }

        public virtual bool IsDisabled { get; set; }

        public ApplicationLanguage()
        {
        }

        public ApplicationLanguage(int? tenantId, string name, string displayName, string icon = null, bool isDisabled = false)
        {
            TenantId = tenantId;
            Name = name;
            DisplayName = displayName;
            Icon = icon;
            IsDisabled = isDisabled;
        }

        public virtual LanguageInfo ToLanguageInfo()
        {
            return new LanguageInfo(Name, DisplayName, Icon, false, IsDisabled);
        }
    }

    [Table("AbpLanguageTexts")]
    public class ApplicationLanguageText : AuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        [Required, StringLength(128)]
        public virtual string LanguageName { get; set; }

        [Required, StringLength(128)]
        public virtual string Source { get; set; }

        [Required, StringLength(256)]
        public virtual string Key { get; set; }

        /// <summary>
        /// Value has no StringLength here, unlike the Abp.ZeroCore entity, which caps its length.
        /// </summary>
        [Required]
        public virtual string Value { get; set; }
    }
}
