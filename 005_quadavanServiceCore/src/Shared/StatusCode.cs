namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// ControllerOffline stands apart at 101 from the block at 0 to 4.
    /// </summary>
    public enum StatusCode
    {
        Okay = 0,
        ObjectInuse = 1,
        RecordNotExist = 2,
        UnableToAssignToControllers = 3,
        LordaVoServiceOffline = 4,
        ControllerOffline = 101
    }
}
