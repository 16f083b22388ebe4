/*
 * Builds and parses device uids made of dot-separated parts, either three (type.parentId.address)
 * or four (type.parentId.parentNumber.address). The two BuildDeviceUid overloads write these
 * forms. The Get methods read them back by splitting on '.' and parsing one part through
 * GetUidIndex, which returns -1 for any missing, empty or non-numeric part. The other helpers
 * build a default name, a combined status filter number and a license major version.
 */
using System;
using quadavan.ServiceCommon.Shared;

namespace quadavan.ServiceCommon.Helpers
{
   
    public class UidHelper
    {
        /// <summary>
        /// Returns the int at position index of the split uid, or -1; e.g. ("5.2.7", 2) gives 7 and
        /// ("5.2", 2) gives -1.
        /// </summary>
        private static int GetUidIndex(string guid, int index)
        {
            if (String.IsNullOrEmpty(guid))
                return -1;

            string[] ids = guid.Split('.');
            if (ids.Length > index)
            {
                if (String.IsNullOrEmpty(ids[index]))
                {
                    return -1;
                }
            
                if (int.TryParse(ids[index] , out int result))
                {
                    return result;
                }
            }

            return -1;
        }
        

        /// <summary>
        /// Unknown comes back only for a null or empty uid; a non-numeric first part gives
        /// (DeviceType)(-1).
        /// </summary>
        public static DeviceType GetDeviceType(string guid)
        {
            if (!String.IsNullOrEmpty(guid))
            {
                    return (DeviceType) GetUidIndex(guid, 0);
           }

            return DeviceType.Unknown;
        }

        public static int GetParentNumber(string guid)
        {
            if (!String.IsNullOrEmpty(guid))
            {
                string[] ids = guid.Split('.');
                if (ids.Length > 3)
                    return GetUidIndex(guid, 2);

          
                return 16;
            }

            return 0;
        }

        

        public static int GetControllerId(string guid)
        {
            if (GetDeviceType(guid) == DeviceType.Controller)
            {
                return GetDeviceNumber(guid);
            }

            return GetUidIndex(guid, 1);
        }

        public static int GetDeviceNumber(string guid)

        {
            if (!String.IsNullOrEmpty(guid))
            {
                string[] ids = guid.Split('.');
                if (ids.Length > 3)
                    return GetUidIndex(guid, 3);

                if (ids.Length > 2)
                    return GetUidIndex(guid, 2);
        
            }

            return -1;
        }

        public static string BuildDeviceUid(DeviceType deviceType, int parentId, int deviceAddress)
        {
            return string.Format("{0}.{1}.{2}", (int)deviceType, parentId, deviceAddress);
        }

        public static string BuildDeviceUid(DeviceType deviceType, int parentId,int parentNumber, int deviceAddress)
        {
            return string.Format("{0}.{1}.{2}.{3}", (int)deviceType, parentId,parentNumber, deviceAddress);
        }

        /// <summary>
        /// Counts parts only, so "a.b.c" passes even though no part is numeric.
        /// </summary>
        public static bool IsValid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return false;
            string[] g = guid.Split('.');

            return g.Length >= 3;

        }

        public static string BuildDefaultDeviceName(DeviceType deviceType, string deviceUid)
        {
            string result = $"{deviceType}-{deviceUid}";
            if (result.Length > 30)
            {
                // Keeps the uid whole and cuts the type name. With a 7-character uid, diff is
                // 30-7-1 = 22, so the result is exactly 30 characters. Substring cannot overrun,
                // because reaching this point means the name is longer than diff.
                int diff = 30 - deviceUid.Length - 1; //"-"
                if (diff > 0)
                {
                    string sDevType = $"{deviceType}".Substring(0, diff);
                    result = $"{sDevType}-{deviceUid}";
                }
                else
                {
                    // A uid of 29 or more characters is kept alone, and the result can still be
                    // longer than 30.
                    result = $"{deviceUid}";
                }
            }
            return result;
        }

        /// <summary>
        /// Type 5 with event 123 gives 50123; each pair maps to its own number only while event
        /// codes stay within 0..9999.
        /// </summary>
        public static int BuildStatusFilter(DeviceType deviceType, EventCode eventCode)
        {
            return ((int)deviceType * 10000) + (int) eventCode;
        }

        /// <summary>
        /// Returns the number before the first dot, so "2.1" gives 2; a non-numeric first part
        /// falls back to 1.
        /// </summary>
        public static int ParseLicenseVersion(string licVer)
        {
            if (!String.IsNullOrEmpty(licVer))
            {
                string[] arrVersion = licVer.Split('.');
                if (arrVersion.Length != 0)
                {
                
                    if (int.TryParse(arrVersion[0], out int res)) 
                        return res;
                }   
            }
            /*default V1 license*/
            return 1;
        }
    }
}
