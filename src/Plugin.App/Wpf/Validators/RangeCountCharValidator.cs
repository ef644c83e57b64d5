/*
 * Checks a card length setting against a regular expression, giving an error text when it does not
 * match.
 */
using System.Text.RegularExpressions;

namespace Plugin.App.Wpf.Validators
{
    /// <summary>
    /// Проверка настройки количества символов номера карты по шаблону
    /// </summary>
    public class RangeCountCharValidator
    {
        private readonly Regex _regex;

        public RangeCountCharValidator(string pattern)
        {
            _regex = new Regex(pattern);
        }

        public (bool IsValid, string ErrorContent) Validate(string value)
        {
            // Null is checked as the empty string. The message shows the pattern, which is what
            // Regex.ToString returns.
            return _regex.IsMatch(value ?? string.Empty)
                ? (true, null)
                : (false, $"Значение '{value}' не соответствует шаблону {_regex}");
        }
    }
}
