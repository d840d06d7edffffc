/*
 * Accepts a PID value only if it is a string whose trimmed, upper-cased text holds nothing but
 * digits and the letters A to Z; failure messages come from the gettext catalog.
 */
using System;
using System.Windows.Controls;
using System.Globalization;

namespace ZalteNo
{
    public class PIDValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string s = value as string;

            if (s == null)
            {
                return new ValidationResult(false, Translator.gettext.GetString("Please input correct PID value!"));
            }

            s = s.Trim();
            s = s.ToUpper();

            // Lowercase letters pass because of the upper-casing, and an empty or blank string has
            // nothing to reject.
            foreach (char c in s)
            {
                if ((('0' > c) || (c > '9')) && (('A' > c) || (c > 'Z')))
                {
                    return new ValidationResult(false, Translator.gettext.GetString("There exists invalid characters inside PID value! We only accept 0~9 & A~Z!"));
                }
            }

            return new ValidationResult(true, null);
        }
    }
}
