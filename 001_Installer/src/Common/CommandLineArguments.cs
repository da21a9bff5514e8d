/*
 * Builds one Windows command line from separate arguments. Each argument is wrapped in double
 * quotes, and backslashes and quotes are escaped so that standard Windows argument parsing splits
 * the line back into the same values. Join passes every argument through QuoteArgument and
 * separates the results with single spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common
{
    public static class CommandLineArguments
    {
        public static string Join(IEnumerable<string> arguments)
        {
            // A null sequence gives an empty line, but a null element inside the sequence throws
            // from QuoteArgument.
            return arguments == null ? string.Empty : string.Join(" ", arguments.Select(QuoteArgument));
        }

        private static string QuoteArgument(string argument)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(nameof(argument));
            }

            StringBuilder result = new StringBuilder("\"");
            // Backslashes are held back and counted, because how many to write depends on the
            // character that follows them.
            int consecutiveBackslashes = 0;
            foreach (char character in argument)
            {
                if (character == '\\')
                {
                    consecutiveBackslashes++;
                    continue;
                }

                // Before a quote, the run is doubled plus one. For example, a\"b writes three
                // backslashes and then the quote. Before any other character, the run is written
                // unchanged.
                result.Append('\\', character == '"' ? consecutiveBackslashes * 2 + 1 : consecutiveBackslashes);
                result.Append(character);
                consecutiveBackslashes = 0;
            }

            // Trailing backslashes are doubled so the closing quote isn't escaped. For example,
            // C:\dir\ becomes "C:\dir\\".
            result.Append('\\', consecutiveBackslashes * 2);
            result.Append('"');
            return result.ToString();
        }
    }
}
