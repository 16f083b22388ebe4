namespace quadavan.Entities
{
    /// <summary>
    /// Programming state of a credential on one controller (UmsControllerCredential): MustProgram
    /// marks a credential that belongs on the controller (the reports count only these).
    /// </summary>
    public enum ControllerCardStatus
    {
        MustProgram = 0
    }
}
