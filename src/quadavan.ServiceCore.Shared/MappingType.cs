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
        // Named by the callers (values chosen here).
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
        DefaultHolTzServiceTab = DeviceInitialisationList, // the list-type row: Number the holiday/time zone the controller list is shown for
        DefaultProgrammer = 117,
        Department = 118,
        DepartmentCustomField = 119,
        DepartmentToCardHolder = 120,
        Device = 121,
        DeviceInitialisationEntries = ListInProgress, // the rows ListAppService.StartExecute writes; CardholderMaintenanceAppService (9) and the bulk edit (ListInProgress) read them
        DeviceInitialisationList = 123,
        Identifier = 124,
        InprogressPanelList = DeviceInitialisationEntries, // the in-progress rows ListAppService.StartExecute writes and the list base clears
        MarryPin1Pin2ToCardHolder = 126,
        ModifyingPinList = 127,
        OperatorSelection = DeviceInitialisationList, // the list-type row (ItemId the device type) ListAppService.InitialiseAssignedList/ClearSelection writes and the list base validates
        PanelMode = 129,
        RegionCardHolder = 130,
        ReportFilter = 131,
        SelectAll = InprogressPanelList, // CardProgrammersAppService batch (rows PrepareSelectedList wrote)
        Selected = InprogressPanelList, // CustomFieldsAppService batches
        SelectedPanelList = 134,
        SelectedToTable = InprogressPanelList, // WmsDepartmentsAppService batches
        SenseiTraceDataToCardHolder = 136,
        UmsCredentialGroupMap = CredentialGroup, // controller (PrimaryId) to credential group (ItemId), as CREDENTIAL_CREDENTIALGROUP
        UserCustomField = 138,
        UserDefaultMapping = 139,
        User_CredentialGroup = CredentialGroup, // the same map, as RetrieveUserConfig writes it
        WmsController = InprogressPanelList, // WmsControllersAppService batch delete
        C = 142,
        Report = 143,
        TemplateType = 144,
        LIFTFLOOR = 145, // a controller's (PrimaryId) lift-floor custom maps, which WmsDevicesAppService deletes with the controller
        // Other spellings of the members above, named by the callers.
        CardHolder = Cardholder,
        // ControllerServiceHandler: a credential group mapped to a controller (ItemId = group, PrimaryId = controller).
        CREDENTIAL_CREDENTIALGROUP = CredentialGroup,
    }
}
