/*
 * Checks scanned codes, phone numbers and card numbers by format only, using fixed regular
 * expressions and a card length range.
 */
using System.Text.RegularExpressions;
using Plugin.App.Interfaces;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IValidateService" />
    public sealed class ValidateService : IValidateService
    {
        private const string _quickCheckinPrefix = "s_p:";

        /// <summary>
        /// An optional "+" followed by exactly 11 digits: "+79991234567" and "89991234567" pass, 10
        /// digits do not.
        /// </summary>
        private static readonly Regex _phoneRegex = new Regex(@"^\+?\d{11}$");
        private static readonly Regex _cardRegex = new Regex(@"^\d+$");

        /// <inheritdoc />
        public bool QuickCheckin(string scannedCode)
        {
            // The code must start with "s_p:" and have something after it, so "s_p:" alone is
            // rejected.
            return scannedCode != null && scannedCode.StartsWith(_quickCheckinPrefix) && scannedCode.Length > _quickCheckinPrefix.Length;
        }

        /// <inheritdoc />
        public bool Phone(string phoneNumber)
        {
            return phoneNumber != null && _phoneRegex.IsMatch(phoneNumber);
        }

        /// <inheritdoc />
        public bool Card(string cardNumber)
        {
            return cardNumber != null && _cardRegex.IsMatch(cardNumber);
        }

        /// <inheritdoc />
        public bool Card(string cardNumber, string rangeCountChar)
        {
            if (!Card(cardNumber))
            {
                return false;
            }

            // With no range set, any all-digit card number passes.
            if (string.IsNullOrWhiteSpace(rangeCountChar))
            {
                return true;
            }

            // "16" gives min = max = 16. "12-19" gives 12 to 19. "-19" gives 0 to 19, and "12-"
            // gives 12 with no upper bound. A bound that does not parse becomes 0 or int.MaxValue,
            // and any parts after the second are ignored.
            var bounds = rangeCountChar.Split('-');
            var min = int.TryParse(bounds[0], out var from) ? from : 0;
            var max = bounds.Length == 1 ? min : int.TryParse(bounds[1], out var to) ? to : int.MaxValue;

            return cardNumber.Length >= min && cardNumber.Length <= max;
        }
    }
}
