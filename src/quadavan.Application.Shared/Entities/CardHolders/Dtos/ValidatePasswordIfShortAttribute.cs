/*
 * Validation attribute that applies a character-mix rule only to strings of up to 30 characters,
 * and lets empty, null and longer values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace quadavan.Entities.CardHolders.Dtos
{
    public class ValidatePasswordIfShortAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // A non-string value becomes null through the as cast, so it takes the success path
            // below.
            var password = value as string;

            // If password is empty or longer than 30, skip this validation
            if (string.IsNullOrEmpty(password) || password.Length > 30)
            {
                return ValidationResult.Success;
            }

            // Apply custom rule if password is 8-30 characters
            var passwordRegex = new Regex("^(?=.*[a-z])(?=.*[A-Z])(?=.*\\d)(?=.*[!.@#$%^&*+\\-_])[a-zA-Z\\d!.@#$%^&*+\\-_]{8,30}$");
            // The earlier check already caps length at 30, so {8,30} here enforces the minimum.
            // For example, "Abcdef1!" passes, "abcdef1!" fails because it has no uppercase, and a
            // five-character value fails on length.
            if (!passwordRegex.IsMatch(password))
            {
                return new ValidationResult("If password is 8-30 characters, it must include at least one lowercase, uppercase, number, and special character (!.@#$%^&*+-_).");
            }

            return ValidationResult.Success;
        }
    }
}
