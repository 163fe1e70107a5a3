/*
 * Removes spaces, commas, dots, slashes, colons and underscores from user input before it is
 * parsed as a patent number.
 */
using System;

namespace PatentWaiter
{
    public static class PatentUtils
    {
        public static string SanitizeInput(string input)
        {
            foreach (var invalidCharacter in PatentNumber.INVALID_CHARACTERS)
            {
                input = input.Replace(invalidCharacter, String.Empty);
            }
            return input;
        }
    }
}
