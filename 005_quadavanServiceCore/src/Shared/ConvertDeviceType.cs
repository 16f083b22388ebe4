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
    }
}
