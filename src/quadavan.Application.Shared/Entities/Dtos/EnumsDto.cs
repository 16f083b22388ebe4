/*
 * Two small holders: a card technology and panel model pair, and a first and last integer id.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class EnumsDto
    {
        public CardTechnology CardTechnology { get; set; }
        public PanelModel PanelModel { get; set; }
    }

    public class FirstLastDto
    {
        public int FirstId { get; set; }
        public int LastId { get; set; }
    }
}
