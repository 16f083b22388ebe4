/*
 * Holds fixed trial limits and the signature string that a license request sends.
 */
using System.Diagnostics.CodeAnalysis;

namespace quadavan.Entities.Dtos
{
    public class LicenseConst
    {
        /// <summary>
        /// Const values are compiled into calling code, so changing one means rebuilding those
        /// callers.
        /// </summary>
        public const int TrialDays = 60;
        public const int TrialControllersAllowed = 5;
        public const int TrialOperatorsAllowed = 5;
        public const int TrialCardholderApisAllowed = 1;
    }

    public class ApplyLicenseDto
    {
        public string LicenseSignature { get; set; }
    }
}
