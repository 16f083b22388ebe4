/*
 * Carries one card technology value and one panel model value together.
 */
using Abp.UI;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class EnumsDto
    {
        public CardTechnology CardTechnology { get; set; }

        public PanelModel PanelModel { get; set; }
    }
}
