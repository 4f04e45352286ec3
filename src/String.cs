/*
 * Provides shared string helpers: random uppercase-alphanumeric strings drawn from a cryptographic
 * generator, salted double MD5 password hashes via FormsAuthentication, newline-to-<br/>
 * conversion, and relative "ago" text for the gap between two dates. Only the string generator
 * uses the random helper. The other methods are independent and share no state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;

namespace Dorvara.Utilities
{
    public static class String
    {
        /// <summary>
        /// One generator instance serves every random call in the class.
        /// </summary>
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        private static int NextRandom(int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            uint value = BitConverter.ToUInt32(bytes, 0);
            // The result lies in [minValue, maxValue), so (48, 58) yields '0' through '9'. Equal
            // bounds divide by zero.
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Generate a random string
        /// </summary>
        /// <param name="length">Length of string to be generated</param>
        public static string GenerateRandomString(int length)
        {
            StringBuilder builder = new StringBuilder();

            // Every switch branch assigns c, so '?' never reaches the output. A zero or negative
            // length returns an empty string.
            char c = '?';
            for (int index = 0; index < length; index++)
            {
                // Both 0 and 1 pick a letter A–Z, so letters appear about twice as often as
                // digits.
                switch (NextRandom(0, 3))
                {
                    case 0:
                    case 1:
                        c = (char)NextRandom(65, 91);
                        break;
                    case 2:
                        c = (char)NextRandom(48, 58);
                        break;
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Add salt to password before hashing
        /// </summary>
        /// <param name="pwd">Password to be hashed</param>
        public static string Hash(string pwd)
        {
            // Add salt
            pwd = "SALT_PART_1" + pwd.Substring(0, 2) + "SALT_PART_2" + pwd.Substring(2, pwd.Length - 2) + "SALT_PART_3";

            // Hash it - twice
            pwd = FormsAuthentication.HashPasswordForStoringInConfigFile(pwd, "MD5");
            // The second pass hashes the uppercase hex digest of the first. The password needs at
            // least two characters, or Substring throws.
            return FormsAuthentication.HashPasswordForStoringInConfigFile(pwd, "MD5");
        }

        public static string NewlineToHtmlLineBreaks(string str)
        {
            if (str == null)
                return null;

            // Only "\n" is replaced, so "\r\n" keeps its "\r" before each break.
            return str.Replace("\n", "<br/>");
        }

        public static string LiteralDateDifference(System.DateTime date1, System.DateTime date2)
        {
            TimeSpan diff = date2 - date1;

            // If date1 is later than date2, diff is negative and falls through to "Less than a
            // minute ago".
            if (diff.TotalDays < 2)
            {
                if (diff.TotalHours > 24)
                {
                    // For 36 hours, TotalDays is 1.5, and Math.Round's default rounding to even
                    // gives "2 days ago".
                    int val = (int)Math.Round(diff.TotalDays);
                    return val.ToString() + (val == 1 ? " day" : " days") + " ago";
                }
                else if (diff.TotalMinutes > 60)
                {
                    int val = (int)Math.Round(diff.TotalHours);
                    return val.ToString() + (val == 1 ? " hour" : " hours") + " ago";
                }
                else if (diff.TotalSeconds <= 60)
                {
                    return "Less than a minute ago";
                }
                else
                {
                    // Here diff is between 61 seconds and one hour, so the Minutes component
                    // matches the whole minutes; 61 seconds gives "1 minute ago".
                    return diff.Minutes.ToString() + (diff.Minutes == 1 ? " minute" : " minutes") + " ago";
                }
            }
            else
            {
                if (date1.Year == date2.Year)
                {
                    // Shows the day and month name in the current culture. The year is added only
                    // when the two years differ.
                    return date1.ToString("d MMMM");
                }
                else
                {
                    return date1.ToString("d MMMM yyyy");
                }
            }
        }
    }
}
