namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Members fall in two ranges, 0 to 10 and 101 to 105. default(MappingType) is UserDefinedData.
    /// </summary>
    public enum MappingType
    {
        UserDefinedData = 0,
        UserAccess = 1,
        TemplateAccess = 2,
        SiteMember = 3,
        UserSite = 4,
        DepartmentCustField = 5,
        CurrentUserProgrammer = 6,
        ListInit = 7,
        ListSelection = 8,
        ListInProgress = 9,
        CredentialGroup = 10,

        EventCodeText = 101,
        CardTechnologyText = 102,
        CredentialStatusText = 103,
        ServiceModeInProgress = 104,
        ModifyingPinCode = 105
    }
}
