/*
 * Points to an area and an area group by byte number.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AreaLinkData
    {
        public byte Area { get; set; }
        public byte AreaGroup { get; set; }
    }
}
