/*
 * Generates random text names from alternating vowel and consonant fragments, along with domain
 * SIDs and account SIDs in the S-1-5-21 form, all drawn from the caller's Random.
 */
using System;
using System.Text;

namespace welvanix.technologies.core.simulators
{
    /// <summary>
    ///     Simulates values like displaynames.
    /// </summary>
    public sealed class ValueSimulator
    {
        /// <summary>
        /// Row 0 holds vowel groups and row 1 holds consonant clusters; GenerateText alternates
        /// between the two rows.
        /// </summary>
        private readonly string[][] nameParts =
        {
            new[] {"a", "au", "e", "ei", "eu", "i", "ie", "o", "u"},
            new[]
            {
                "b", "d", "f", "ff", "g", "h", "j", "k", "l", "lb", "ld", "lf", "lg", "lh", "lj", "lk", "ll", "lm", "ln",
                "lp", "ls", "lt", "lv", "lw", "lz", "m", "n", "p", "r", "s", "t", "v", "w", "z", "br", "ch", "ck", "dr",
                "fl", "fr", "gl", "gr", "kl", "kr", "pl", "pr", "sch", "schl", "schr", "sp", "spr", "st", "str", "tr",
                "vr", "wr"
            }
        };

        public string GenerateDomainSid(Random random)
        {
            string digits(int count)
            {
                var chars = new char[count];
                for (var i = 0; i < count; i++)
                    chars[i] = (char) ('0' + random.Next(i == 0 && count == 10 ? 4 : 10));
                return new string(chars);
            }

            const string start = "S-1-5-21-";
            return start + digits(10) + "-" + digits(10) + "-" +
                   digits(9); // the highest possible 32 bit int has 10 digits
        }

        public string GenerateSid(string domainSid, Random random, int minRid, int maxRid)
        {
            // The RID lies from minRid to maxRid - 1; for 1000 and 1100 it is 1000 to 1099.
            return $"{domainSid}-{minRid + random.Next(maxRid - minRid)}";
        }

        public string GenerateText(Random random)
        {
            var name = new StringBuilder();
            // Starts on a random row with 3 or 4 parts.
            var pattern = random.Next(2);
            var length = random.Next(3, 5);

            for (var i = 0; i < length; i++)
            {
                string part;
                // The first part is redrawn while it is a multi-letter consonant cluster or the
                // vowel group ie, so names open with a single consonant or with a vowel group
                // other than ie.
                do
                {
                    part = nameParts[pattern][random.Next(nameParts[pattern].Length)];
                } while (i == 0 && part.Length > 1 && ((pattern == 0 && part.StartsWith("i", StringComparison.OrdinalIgnoreCase)) || pattern == 1));

                name.Append(part);
                pattern = (pattern + 1) % 2;

                // A multi-letter final part extends the length by one, so names end only on a
                // single letter; for example, b, a, st forces a fourth part such as e, giving
                // Baste.
                if (i + 1 >= length && part.Length > 1)
                    length++;
            }

            name[0] = char.ToUpper(name[0]);

            return name.ToString();
        }
    }
}
