/*
 * Common list input extended with the id of one MELLALIO entry.
 */
namespace quadavan.Entities.Dtos
{
    public class GetMELLALIOCardHoldersInput : GetAllWmsCommonsInput
    {
        public int MELLALIOId { get; set; }
    }
}
