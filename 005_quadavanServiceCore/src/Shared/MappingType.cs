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
        ModifyingPinCode = 105,
        // Named by the callers in 010/011/020 (values chosen here).
        ActionSelection = 106,
        AssignDevice = 107,
        CardHolderDepartment = 108,
        Cardholder = UserDefinedData, // a card holder's custom field values (PrimaryId = card holder, ItemId = field), which the readers select as MapType 0
        ControllerAccessGroup = 110,
        ControllerCardPinCode = 111,
        ControllerPanel = 112,
        CustomField = 113,
        CustomToCardHolder = 114,
        CustomToCredential = 115,
        DefaultHolTzServiceTab = 116,
        DefaultProgrammer = 117,
        Department = 118,
        DepartmentCustomField = 119,
        DepartmentToCardHolder = 120,
        Device = 121,
        DeviceInitialisationEntries = 122,
        DeviceInitialisationList = 123,
        Identifier = 124,
        InprogressPanelList = DeviceInitialisationEntries, // the in-progress rows ListAppService.StartExecute writes and the list base clears
        MarryPin1Pin2ToCardHolder = 126,
        ModifyingPinList = 127,
        OperatorSelection = DeviceInitialisationList, // the list-type row (ItemId the device type) ListAppService.InitialiseAssignedList/ClearSelection writes and the list base validates
        PanelMode = 129,
        RegionCardHolder = 130,
        ReportFilter = 131,
        SelectAll = 132,
        Selected = 133,
        SelectedPanelList = 134,
        SelectedToTable = 135,
        SenseiTraceDataToCardHolder = 136,
        UmsCredentialGroupMap = 137,
        UserCustomField = 138,
        UserDefaultMapping = 139,
        User_CredentialGroup = 140,
        WmsController = 141,
        C = 142,
        Report = 143,
        TemplateType = 144,
        // Other spellings of the members above, named by the callers in 010/011/020.
        CardHolder = Cardholder,
        // 019: a credential group mapped to a controller (ItemId = group, PrimaryId = controller).
        CREDENTIAL_CREDENTIALGROUP = CredentialGroup,
    }
}
