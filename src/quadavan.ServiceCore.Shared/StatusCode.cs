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
        ControllerOffline = 101,
        // Named by the callers (values chosen here).
        DataNotExist = 5,
        Error = 6,
        IncompleteSettings = 7,
        MissingParams = 8,
        ModifiedSuccess = 9,
        ParamConflict = 10,
        PartialFault = 11,
        RecordAlreadyExists = 12,
        RecordInUse = 13,
        RecordIsReferencedError = 14,
        ResourceExceedMaximum = 15,
        UnexpectedCondition = 16,
        // Other spellings of the members above, named by the callers.
        OK = Okay,
        RecordNotExists = RecordNotExist,
        Success = Okay,
    }
}
