/*
 * String helpers for building and splitting "reference|path" keys, turning identifiers into
 * display text or snake_case, and parsing numbers leniently. The decimal parser keeps a shared
 * cache of cultures keyed by separator character, filled on first use of each separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace Entities.Helper
{
    public static class StringUtils
    {
        public static readonly char[] DefaultDecimalSeparators = { '.', ',' };
        /// <summary>
        /// Filled by TryParseAsInvariantDecimal: one cloned invariant culture per separator, kept
        /// for all later calls.
        /// </summary>
        public static readonly Dictionary<char, CultureInfo> DecimalSeparatorCultures = new Dictionary<char, CultureInfo>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Combine(string referenceKey, string path, char separator = '|')
        {
            return $"{referenceKey}{separator}{path}";
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPathForReference(this string path, string referenceKey, char separator = '|')
        {
            // The separator is part of the prefix, so the key "ab" does not match "abc|x".
            return path.StartsWith($"{referenceKey}{separator}");
        }

        public static void SplitPath(string fullPath, out string reference, out string propertyPath, char separator = '|')
        {
            // Splits on every separator; for "a|b|c" reference is "a", propertyPath is "b", and
            // "c" is dropped.
            string[] parts = fullPath.Split(separator);
            if (parts.Length > 1)
            {
                reference = parts[0];
                propertyPath = parts[1];
            }
            else
            {
                // With no separator, reference becomes the "*MainTarget*" marker and the whole
                // string is the path.
                reference = "*MainTarget*";
                propertyPath = parts[0];
            }
        }

        public static string ConvertEnumNameToDisplayName(string enumName)
        {
            if (enumName == null)
            {
                return null;
            }

            // For longer names, underscores become spaces and the text is lowercased, then
            // title-cased in the current culture: "MAIN_TARGET" gives "Main Target". A single
            // character is just uppercased.
            if (enumName.Length > 1)
            {
                var displayName = enumName.Replace('_', ' ').ToLower();
                return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(displayName);
            }
            else
            {
                return enumName.ToUpper();
            }
        }

        public static string CapitalizationCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            // Only the first character is uppercased and the rest lowercased: "hELLO World" gives
            // "Hello world".
            return text.Substring(0, 1).ToUpper() + text.Substring(1).ToLower();
        }

        public static string CleanCapitalizationCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            text = text.Replace("_", " ");
            text = CapitalizationCase(text);
            // Trim runs after capitalisation, so "_foo" becomes " foo", its space is the
            // "capital", and the result is "foo" in lowercase.
            text = text.Trim();
            return text;
        }

        public static string ToSnakeCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            // Capacity allows a few extra underscores beyond the input length.
            StringBuilder sb = new StringBuilder(text.Length + Math.Min(2, text.Length / 5));
            UnicodeCategory? previousCategory = null;

            for (int currentIndex = 0; currentIndex < text.Length; currentIndex++)
            {
                bool currentIsUpper;
                char currentChar = text[currentIndex];
                if (currentChar == '_')
                {
                    sb.Append('_');
                    // An explicit underscore is kept, and clearing the previous category stops a
                    // second underscore from being added before the next letter.
                    previousCategory = null;
                    continue;
                }

                UnicodeCategory currentCategory = char.GetUnicodeCategory(currentChar);
                switch (currentCategory)
                {
                    case UnicodeCategory.UppercaseLetter:
                    case UnicodeCategory.TitlecaseLetter:
                        // An underscore goes before a capital that follows a dropped character or
                        // a lowercase letter ("fooBar" gives "foo_bar"). It also goes before a
                        // capital that ends an acronym, because the next letter is lowercase: in
                        // "HTMLParser" only P qualifies, giving "html_parser". A capital right
                        // after a digit does not start a new word this way.
                        if (previousCategory == UnicodeCategory.SpaceSeparator ||
                            previousCategory == UnicodeCategory.LowercaseLetter ||
                            (previousCategory != UnicodeCategory.DecimalDigitNumber &&
                           previousCategory != null &&
                           currentIndex > 0 &&
                           currentIndex + 1 < text.Length &&
                           char.IsLower(text[currentIndex + 1])))
                        {
                            sb.Append('_');
                        }

                        currentChar = char.ToLower(currentChar, CultureInfo.InvariantCulture);
                        break;

                    case UnicodeCategory.LowercaseLetter:
                    case UnicodeCategory.DecimalDigitNumber:
                        // Lowercase letters and digits start a new word only after dropped
                        // characters: "foo bar" gives "foo_bar".
                        if (previousCategory == UnicodeCategory.SpaceSeparator)
                        {
                            sb.Append('_');
                        }
                        break;

                    default:
                        // Spaces, hyphens and punctuation are dropped. They mark a pending
                        // separator only once something has been written, so "  foo" and "foo "
                        // both give "foo".
                        if (previousCategory != null)
                        {
                            previousCategory = UnicodeCategory.SpaceSeparator;
                        }
                        continue;
                }

                sb.Append(currentChar);
                previousCategory = currentCategory;
            }

            return sb.ToString();
        }

        public static string StringBuildListElements(List<string> elements)
        {
            var joinedElements = "";

            if (elements != null)
            {
                var first = true;
                foreach (var e in elements)
                {
                    if (!first)
                    {
                        joinedElements += ", " + e;
                    }
                    else
                    {
                        first = false;
                        // Only the first element is cleaned and capitalised; the rest are appended
                        // as given. ["red_car", "blue"] gives "Red car, blue", and null or empty
                        // input gives "".
                        joinedElements += StringUtils.CleanCapitalizationCase(e);
                    }
                }
            }

            return joinedElements;
        }

        public static string BoolToDisplayValue(string element, string trueDisplayValue = "Yes", string falseDisplayValue = "No")
        {
            // bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace;
            // anything else, including null, comes back unchanged.
            if (bool.TryParse(element, out var boolValue))
            {
                if (!boolValue)
                {
                    return falseDisplayValue;
                }
                else
                {
                    return trueDisplayValue;
                }
            }
            return element;
        }

        public static bool TryParseAsInvariantDecimal(string text, out float value, char[] separators = null)
        {
            // NaN is only the result for blank input; once a parse has been tried, float.TryParse
            // leaves value at 0 on failure.
            value = float.NaN;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (separators == null)
            {
                separators = DefaultDecimalSeparators;
            }

            // Separators are tried in order, and the first that parses wins. With the defaults,
            // "1.5" parses with '.', while "1,5" fails there (thousands separators are not allowed
            // by NumberStyles.Float) and parses with ',' as 1.5.
            foreach (var s in separators)
            {
                if (!DecimalSeparatorCultures.TryGetValue(s, out var culture))
                {
                    culture = CultureInfo.InvariantCulture.Clone() as CultureInfo;
                    culture.NumberFormat.NumberDecimalSeparator = s.ToString();
                    DecimalSeparatorCultures[s] = culture;
                }

                if (float.TryParse(text, NumberStyles.Float, culture, out value))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TryGetFirstIntFromString(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Finds the first character that is neither a digit nor '-'. A string made only of
            // digits has no match and is parsed whole.
            Match match = Regex.Match(text, @"[^\d-]");

            if (match != null && match.Success)
            {
                // Only the prefix before the first non-digit, non-minus character is parsed.
                // "42px" gives 42, while "px42" has an empty prefix and returns false.
                if (int.TryParse(text.AsSpan(0, match.Index), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return true;
                }
            }
            else if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            return false;
        }
    }
}
