using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace Connect2.Views.Validations
{
    public class UserNameValidationRule: ValidationRule
    {
        /// <summary>
        /// Method to validate values from user input.
        /// </summary>
        /// <param name="value">The value to be validated.</param>
        /// <param name="cultureInfo">CultureInfo of the validation object.</param>
        /// <returns>ValidationResult</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Any non-string value counts as empty, so only a non-empty string passes; the error
            // content is null, so no message is shown.
            return new ValidationResult(!string.IsNullOrEmpty(value as string), null);
        }
    }
}
