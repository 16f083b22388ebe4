using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// A privilege template: a code that a user packet names (UserPacket.PrivilegeTemplates) and
    /// that gives the user the access group of a device (DeviceId; Device.GroupNo, Device.MellalioBit).
    /// Only the templates of the user's tenant and creator count.
    /// </summary>
    [Table("UmsPrivilegeTemplate")]
    public class PrivilegeTemplate : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Code { get; set; }

        public int DeviceId { get; set; }
    }

    /// <summary>
    /// An item of a privilege template (TemplateCode is the template's Code), in Order.
    /// </summary>
    [Table("UmsPrivilegeTemplateItem")]
    public class PrivilegeTemplateItem : Entity
    {
        public string TemplateCode { get; set; }

        public int Order { get; set; }
    }
}
