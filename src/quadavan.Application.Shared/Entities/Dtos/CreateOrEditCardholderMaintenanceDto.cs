namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Used as DTO for both Create and Edit.
    /// </summary>
    public class CreateOrEditCardholderMaintenanceDto
    {
        /// <summary>
        /// If a card holder remains unused beyond the (InactivityWarningAfter
        /// + AutoExpireAfter) period, the card holder's account will automatically
        /// be set to inactive. This operation is referred to as auto-void.
        /// Accounts flagged as inactive can be easily filtered and reactivated if 
        /// necessary.
        /// </summary>
        public bool AutoVoid { get; set; }
        

        /// <summary>
        /// Card holders who have remained unused beyond the inactive-warning 
        /// period are set to an inactive status and a warning is written to 
        /// the log file. Inactivity is established by the absence of entries 
        /// in the motion log file.
        /// </summary>
        public int? InactivityWarningAfter { get; set; }

        /// <summary>
        /// Card holders who have remained unused beyond the auto-expire period 
        /// are set to an inactive (expired) status and the expiration is written 
        /// to the log file. Inactivity is established by the absence of entries 
        /// in the motion log file.
        /// </summary>
        public int? AutoExpireAfter { get; set; }

        /// <summary>
        /// Region and Patrol to be cleared
        /// </summary>
        public int? RegionId { get; set; }
    }
}
