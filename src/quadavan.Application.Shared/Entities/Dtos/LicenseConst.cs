/*
 * Trial-period limits as compile-time constants, whose values are baked into callers, plus
 * ApplyLicenseDto carrying a license signature string.
 */
namespace quadavan.Entities.Dtos
{
    public class LicenseConst
    {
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
