namespace quadavan.ServiceCommon
{
    /// <summary>
    /// Specifies the type of access group to filters.
    /// </summary>
    public enum AccessGroupType
    {

        /// <summary>
        /// No filter applied.
        /// </summary>
        NoFilter = 0,

        /// <summary>
        /// Filter for alarm groups.
        /// </summary>
        AlarmGroup = 1,

        /// <summary>
        /// Filter for door groups.
        /// </summary>
        DoorGroup = 2,

        /// <summary>
        /// Filter for floor groups.
        /// </summary>
        FloorGroup = 3
    }
}
