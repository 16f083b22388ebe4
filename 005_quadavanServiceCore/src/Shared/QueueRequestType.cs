namespace quadavan.ServiceCore.Shared
{
    public enum QueueRequestType
    {
        ControlActionRequest = 0,
        SendConfigRequest = 1,
        RetrieveConfigRequest = 2,
        RecallStatusRequest = 3,
        /// <summary>
        /// SendInProgressMarker stands apart at 101 from the request kinds at 0 to 3.
        /// </summary>
        SendInProgressMarker = 101
    }
}
