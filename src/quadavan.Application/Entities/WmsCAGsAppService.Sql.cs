namespace quadavan.Entities
{
    public partial class WmsCAGsAppService
    {
        /// <summary>
        /// The statements the card holder assignment of an access group runs over UmsMELLALIOMap (primary
        /// maps: card holder in PrimaryId to a UAG; secondary maps: UAG to an access group in MELLALIOId)
        /// and UmsUAG. Every value is a parameter.
        /// </summary>
        private static class Sql
        {
            /// <summary>@mellalioId: all maps to the access group.</summary>
            public const string MELLALIOMapsDeleteByDevice =
                "delete from UmsMELLALIOMap where MELLALIOId = @mellalioId";

            /// <summary>@primaryMap1, @mellalioId, @cardHolderId: the card holder's primary maps to a UAG that holds the access group.</summary>
            public const string PrimaryMellalioMapsByMELLALIOIdCardId =
                "select p.* from UmsMELLALIOMap p where p.IsDeleted = 0 and p.MapType = @primaryMap1 and p.PrimaryId = @cardHolderId " +
                "and exists (select 1 from UmsMELLALIOMap s where s.IsDeleted = 0 and s.UAGId = p.UAGId and s.MELLALIOId = @mellalioId)";

            /// <summary>@id: one map.</summary>
            public const string MELLALIOMapsDelete1 =
                "delete from UmsMELLALIOMap where Id = @id";

            /// <summary>@id: one map.</summary>
            public const string MELLALIOMapsDelete2 =
                "delete from UmsMELLALIOMap where Id = @id";

            /// <summary>@cardHolderId: the UAGs the card holder's primary maps lead to.</summary>
            public const string PrimaryUagMapsByCardId =
                "select u.* from UmsUAG u where u.IsDeleted = 0 and u.Id in (select m.UAGId from UmsMELLALIOMap m " +
                "where m.IsDeleted = 0 and m.MapType = 0 and m.PrimaryId = @cardHolderId)";

            /// <summary>@secondaryMap, @primaryId: the secondary maps of a UAG.</summary>
            public const string SecondaryMellalioMapsWitUagPrimaryMap =
                "select * from UmsMELLALIOMap where IsDeleted = 0 and MapType = @secondaryMap and UAGId = @primaryId";

            /// <summary>@uagId: all maps of a UAG.</summary>
            public const string MELLALIOMapsDeleteByUAG =
                "delete from UmsMELLALIOMap where UAGId = @uagId";
        }
    }

    /// <summary>
    /// Config data that switches a card holder's access on its controllers on or off.
    /// </summary>
    public class ConfigActivateMessage
    {
        public bool Activate { get; set; }
    }
}
