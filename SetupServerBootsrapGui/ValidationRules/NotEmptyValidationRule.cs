/*
 * A WPF binding rule that rejects null, empty or whitespace-only input, judged by the value's
 * ToString text.
 */
using System.Globalization;
using System.Windows.Controls;

namespace SetupServerBootsrapGui.ValidationRules
{
    public class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!string.IsNullOrWhiteSpace((value ?? "").ToString()))
            {
                return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, "Field is required.");
        }
    }
}
