/*
 * Builds and parses dot-separated device uids of the form type.parentId.address or
 * type.parentId.parentNumber.address, where type is the integer value of DeviceType. Parsers split
 * the string and return sentinel values instead of throwing on missing or non-numeric fields. The
 * class also makes default device names capped at 30 characters, packed status-filter numbers and
 * the major license version.
 */
using System;

namespace quadavan.ServiceCore.Shared;

public static class UidHelper
{
    /// <summary>
    /// Returns the integer at that position, or -1 when the position is absent, empty or not an
    /// int.
    /// </summary>
    private static int GetUidIndex(string guid, int index)
    {
        var guids = guid.Split('.');
        if (guids.Length > index)
        {
            if (string.IsNullOrEmpty(guids[index]))
            {
                return -1;
            }
            if (int.TryParse(guids[index], out var value))
            {
                return value;
            }
        }
        return -1;
    }

    public static DeviceType GetDeviceType(this string? guid)
    {
        // A non-numeric first field gives -1 cast to DeviceType, not Unknown; only null or empty
        // input gives Unknown.
        return !string.IsNullOrEmpty(guid) ? (DeviceType)GetUidIndex(guid, 0) : DeviceType.Unknown;
    }

    public static int GetParentNumber(this string? guid)
    {
        if (!string.IsNullOrEmpty(guid))
        {
            var guids = guid.Split('.');
            // Four-field uids carry the parent number in the third field. Shorter non-empty uids
            // give 16, and null or empty input gives 0.
            return guids.Length > 3 ? GetUidIndex(guid, 2) : 16;
        }
        return 0;
    }

    public static int GetControllerId(this string? guid)
    {
        // Controller and Panel uids hold their own id in the address field, so GetDeviceNumber is
        // used for them. Other uids take the second field, so a non-controller uid "t.5.2.7" gives
        // 5.
        return GetDeviceType(guid) is DeviceType.Controller or DeviceType.Panel ? GetDeviceNumber(guid) : GetUidIndex(guid, 1);
    }

    /// <summary>
    /// The address is always the last field: the fourth when there are four or more fields, the
    /// third when there are three. Fewer fields give -1.
    /// </summary>
    public static int GetDeviceNumber(this string? guid)
    {
        if (!string.IsNullOrEmpty(guid))
        {
            var guids = guid.Split('.');
            if (guids.Length > 3)         //new scp20, device has parent number and device address
            {
                return GetUidIndex(guid, 3);
            }
            if (guids.Length > 2)
            {
                return GetUidIndex(guid, 2);
            }
        }
        return -1;
    }

    public static string BuildDeviceUid(DeviceType deviceType, int parentId, int deviceAddress)
    {
        return $"{(int)deviceType}.{parentId}.{deviceAddress}";
    }

    /// <summary>
    /// This four-field form is the one that GetParentNumber and GetDeviceNumber read the parent
    /// number and address from.
    /// </summary>
    public static string BuildDeviceUid(DeviceType deviceType, int parentId, int parentNumber, int deviceAddress)
    {
        return $"{(int)deviceType}.{parentId}.{parentNumber}.{deviceAddress}";
    }

    /// <summary>
    /// Uid of credential (or user) number userId on the controller of deviceUid.
    /// </summary>
    public static string GetCredentialUid(string? deviceUid, int userId)
    {
        return BuildDeviceUid(DeviceType.Credential, GetControllerId(deviceUid), userId);
    }

    public static string GetUserUid(string? deviceUid, int userId)
    {
        return BuildDeviceUid(DeviceType.User, GetControllerId(deviceUid), userId);
    }

    /// <summary>
    /// Only counts the fields (at least three); their contents are not parsed.
    /// </summary>
    public static bool IsValid(this string? guid)
    {
        return !string.IsNullOrEmpty(guid) && guid.Split('.').Length >= 3;
    }

    /// <summary>
    /// A name longer than 30 characters has its type name cut so that type, hyphen and uid fit in
    /// 30. If the uid leaves no room, the uid alone becomes the name. For example, a 25-character
    /// uid leaves 4 characters of the type name.
    /// </summary>
    public static string BuildDefaultDeviceName(DeviceType deviceType, string deviceUid)
    {
        var name = $"{deviceType}-{deviceUid}";
        if (name.Length > 30)
        {
            var len = 30 - deviceUid.Length - 1;
            if (len > 0)
            {
                name = $"{deviceType}".Substring(0, len) + "-" + deviceUid;
            }
            else
            {
                name = deviceUid;
            }
        }
        return name;
    }
    /// <summary>
    /// Packs the two values as type * 10000 + code, e.g. type 3 with code 12 gives 30012.
    /// </summary>
    public static int BuildStatusFilter(DeviceType deviceType, EventCode eventCode)
    {
        return ((int)deviceType * 10000) + (int)eventCode;
    }
    /// <summary>
    /// Takes the integer before the first dot, so "2.5" gives 2. Null, empty or non-numeric input
    /// gives 1.
    /// </summary>
    public static int ParseLicenseVersion(string? licVer)
    {
        if (!string.IsNullOrEmpty(licVer))
        {
            var parsedLicVer = licVer.Split('.');
            if (parsedLicVer.Length > 0 && int.TryParse(parsedLicVer[0], out var value))
            {
                return value;
            }
        }
        return 1;
    }
}
