namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Digits in names are not values; for example, TS1067 is 2. Discovery is 3 here but 22 in
    /// PanelModel.
    /// </summary>
    public enum ConvertDeviceType
    {
        TS1066=0,
        TS1066withDWI=1,
        TS1067=2,
        Discovery =3,
        // Named by the callers (values chosen here).
        CBCModule = 4,
        CPM = 5,
        Controller = 6,
        DeviceTypeTs1068 = 7,
        Input = 8,
        MedToStdDGP = 9,
        NAC1 = 10,
        Nac = 11,
        Output = 12,
        StdToMedDGP = 13,
        Supervised = 14,
        Switch = 15,
        V8 = 16,
        V8LT = 17,
        V8Templated = 18,
        V9 = 19,
        // Other spellings of the members above, named by the callers.
        DeviceTypeTs1066 = TS1066,
        DeviceTypeTs1067 = TS1067,
    }
}
