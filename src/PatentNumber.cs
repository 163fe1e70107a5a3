/*
 * Value type holding a patent number split into country code, serial number and kind code. It
 * provides parsing from user text, two string forms and field-wise equality. FromString expects
 * input already stripped of INVALID_CHARACTERS, which PatentUtils.SanitizeInput does before the
 * job parses it.
 */
using System;

namespace PatentWaiter
{
    public struct PatentNumber
    {
        /// <summary>
        /// Parsing does not check this list; the job uses it only to log a warning for an unknown
        /// code.
        /// </summary>
        public static String[] VALID_COUNTRYCODES = {"AL",  "AP",  "AR",  "AT",  "AU",  "BA",  "BE",  "BG", "BR", "CA",
                                                    "CH",  "CL",  "CN",  "CO",  "CR",  "CS",  "CU",  "CY", "CZ", "DD",
                                                    "DE",  "DK",  "DZ",  "EA",  "EC",  "EE",  "EG",  "EP", "ES", "FI",
                                                    "FR",  "GB",  "GC",  "GE",  "GR",  "GT",  "HK",  "HR", "HU", "ID", 
                                                    "IE",  "IL",  "IN",  "IS",  "IT",  "JP",  "KE",  "KR", "LI", "LT",
                                                    "LU",  "LV",  "MA",  "MC",  "MD",  "ME",  "MK",  "MN", "MT", "MW",
                                                    "MX",  "MY",  "NI",  "NL",  "NO",  "NZ",  "OA",  "PA", "PE", "PH",
                                                    "PL",  "PT",  "RO",  "RS",  "RU",  "SE",  "SG",  "SI", "SK", "SM",
                                                    "SU",  "SV",  "TJ",  "TR",  "TT",  "TW",  "UA",  "US", "UY", "VN", 
                                                    "WO",  "YU",  "ZA",  "ZM",  "ZW"};
        public static String[] INVALID_CHARACTERS = { " ", ",", ".", "/", ":", "_" };
        public string CountryCode { get; set; }
        public string Number { get; set; }
        public string KindCode { get; set; }

        public bool HasClassifier => KindCode != null && KindCode.Trim().Length > 0;

        public string ToDotSeperatedString()
        {
            if (HasClassifier)
                return CountryCode + "." + Number + "." + KindCode;
            return CountryCode + "." + Number;
        }

        /// <summary>
        /// Plain concatenation, for example EP1234567A1; a null field contributes nothing.
        /// </summary>
        public override string ToString() => CountryCode + Number + KindCode;

        public static PatentNumber FromString(string str)
        {

            str = str.ToUpper();

            ////permit seperated format, i.e. DE-102012213814-A1
            if (str.Contains("-"))
            {
                // Only a three-part form is rejoined; other part counts leave the hyphens in
                // place, and they end up inside Number. A middle part starting with a letter is
                // taken as the kind code and moved last, so DK1012641-A-0 becomes DK10126410A.
                // DE-102012213814-A1 becomes DE102012213814A1. An empty middle part throws.
                var parts = str.Split('-');
                string part_converted = parts[0];
                if(parts.Length == 3)
                {
                    //testing wether our number is in the format DK1012641 - A or DK1012641 - 0 - A
                    //this one is used because digit and letters seperated with - are not supported
                    if (char.IsLetter(parts[1][0])) 
                    {
                        part_converted += parts[2];
                        part_converted += parts[1];
                    } else
                    {
                        part_converted += parts[1];
                        part_converted += parts[2];
                    }
                    
                    str = part_converted;
                }
            }

            // The kind code is the last two characters when the second-last is a letter, for
            // example A1 or AB. It is the last character alone when only that one is a letter, and
            // empty when both are digits. For US2020123456A1, the second-last A gives fromLast 2,
            // Number 2020123456 and KindCode A1.
            bool lastIsLetter = char.IsLetter(str[str.Length - 1]);
            bool secondLastIsLetter = char.IsLetter(str[str.Length - 2]);
            var char_found = lastIsLetter || secondLastIsLetter;

            int fromLast = char_found ? ((lastIsLetter && !secondLastIsLetter) ? 1 : 2) : 0;

            var pn = new PatentNumber
            {
                CountryCode = str.Substring(0, 2),
                Number = str.Substring(2, str.Length - fromLast - 2),
                KindCode = char_found ? str.Substring(str.Length - fromLast, fromLast) : ""
            };

            //corrections
            pn.KindCode = pn.KindCode.Replace('I', '1');
            pn.Number = pn.Number.Replace('I', '1');
            pn.KindCode = pn.KindCode.Replace('L', '1');
            pn.Number = pn.Number.Replace('L', '1');

            return pn;
        }

        public PatentNumber Clone() => new PatentNumber() { CountryCode = this.CountryCode, Number = this.Number, KindCode = this.KindCode };
        public bool Equals(PatentNumber other)
        {
            // Each field is compared with ordinal string equality, and two nulls compare equal.
            return string.Equals(CountryCode, other.CountryCode) && string.Equals(Number, other.Number) && string.Equals(KindCode, other.KindCode);
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            return obj is PatentNumber other && Equals(other);
        }
        /// <summary>
        /// Combines the three field hashes with multiplier 397 in an unchecked block, so overflow
        /// wraps instead of throwing. Null fields hash as 0, consistent with Equals treating two
        /// nulls as equal.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (CountryCode != null ? CountryCode.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Number != null ? Number.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (KindCode != null ? KindCode.GetHashCode() : 0);
                return hashCode;
            }
        }   
    }
}
