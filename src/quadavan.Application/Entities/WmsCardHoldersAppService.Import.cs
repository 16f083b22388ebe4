using Abp.Dependency;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// The custom field service the card holder import (WmsCardHoldersAppService.5.cs) looks the CSV's
        /// extra header labels up in.
        /// </summary>
        private ICustomFieldsAppService _customFieldsAppService => IocManager.Instance.Resolve<ICustomFieldsAppService>();
    }
}
