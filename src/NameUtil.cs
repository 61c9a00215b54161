/*
 * Turns formatted player-name text into readable plain text through a fixed chain of steps in
 * Clean. Tag spans are removed first, then section-sign and ampersand codes, then a leading brace
 * colour, then a leading bare hex colour, then invisible characters, and finally whitespace runs.
 * Normalize lowercases Clean's output to give a comparison key, and NamesEqual compares those
 * keys. HasFormatting reuses the same detectors without changing the text. IsPlaceholderName works
 * separately: it rejects blank names, stock placeholder words, and names that are only the
 * player's own Steam ID.
 */
using System;
using System.Globalization;
using System.Text;

namespace PeakTp
{
    /// <summary>
    /// 玩家名清洗：把带格式的名字文本（TMP 富文本标签 <c>&lt;color=#374C98&gt;</c>、
    /// §相关 / &amp;相关 遗留颜色代码、<c>{#374C98}</c> 花括号色值、行首 <c>#374C98</c> 色值、
    /// 不可见字符等）清洗为可读纯文本，同时提供一份归一化键用于匹配与去重（忽略颜色/格式差异）。
    /// </summary>
    internal static class NameUtil
    {
        // § 和 & 两种遗留颜色码，两种都清。
        private const char SectionSign = '\u00a7';
        /// <summary>
        /// These are the characters accepted as a one-character code after a section sign or
        /// ampersand. After an ampersand, any other character leaves the ampersand in place as
        /// literal text.
        /// </summary>
        private const string CodeChars = "0123456789abcdefklmnorABCDEFKLMNOR";

        // 显式枚举的不可见字符（零宽字符、bidi 控制符、Hangul 填充字、盲文空白等），
        // 其余按 Unicode 类别（控制符、格式符、行/段分隔符）判定。
        private static bool IsInvisibleChar(char c)
        {
            // The explicit cases catch characters that render blank, some of which fall outside
            // the category checks below.
            switch (c)
            {
                case '\u00ad':
                case '\u034f':
                case '\u115f':
                case '\u1160':
                case '\u180e':
                case '\u200b':
                case '\u200c':
                case '\u200d':
                case '\u200e':
                case '\u200f':
                case '\u202a':
                case '\u202b':
                case '\u202c':
                case '\u202d':
                case '\u202e':
                case '\u2066':
                case '\u2067':
                case '\u2068':
                case '\u2069':
                case '\u2800':
                case '\u3164':
                case '\ufeff':
                case '\uffa0':
                    return true;
            }
            // Control covers tab and newline, so they are deleted here rather than turned into
            // spaces later in CollapseWhitespace. For example, "A\nB" cleans to "AB".
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
            return category == UnicodeCategory.Control ||
                category == UnicodeCategory.Format ||
                category == UnicodeCategory.LineSeparator ||
                category == UnicodeCategory.ParagraphSeparator;
        }

        private static string RemoveInvisible(string value)
        {
            // Every character that is not invisible is copied in order. The builder is sized to
            // the input because the result can only be shorter.
            StringBuilder builder = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                if (!IsInvisibleChar(c))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Empty or null input yields an empty string, never null. Example:
        /// "&lt;color=red&gt;&amp;4Foo&amp;r&lt;/color&gt;" loses its tags to become
        /// "&amp;4Foo&amp;r". It then has two ampersand codes, so the ampersand step runs and the
        /// result is "Foo".
        /// </summary>
        internal static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            string text = StripRichText(raw);
            // Section signs are always passed to StripLegacyCodes. Ampersand stripping runs only
            // when the heuristic fires, so an ordinary name containing "&" keeps it.
            bool hasLegacySectionCode = text.IndexOf(SectionSign) >= 0;
            bool hasLegacyAmpersandCode = LooksLikeAmpersandFormatted(text);
            if (hasLegacySectionCode || hasLegacyAmpersandCode)
            {
                text = StripLegacyCodes(text, hasLegacyAmpersandCode);
            }

            // The brace and bare-hex checks only look at position 0. They therefore run after tag
            // and code removal, which may bring a colour prefix to the front.
            text = StripBraceColor(text);
            text = StripLeadingHexColor(text);
            text = RemoveInvisible(text);
            text = CollapseWhitespace(text);
            // CollapseWhitespace can leave one trailing space, and this Trim removes it.
            return text.Trim();
        }

        /// <summary>
        /// 用于匹配/去重的归一化键：清洗 + 小写 + 压空。
        /// </summary>
        internal static string Normalize(string raw)
        {
            // The result is empty only when Clean produced nothing, for example for input that is
            // all tags or invisible characters.
            string clean = Clean(raw);
            if (clean.Length == 0)
            {
                return string.Empty;
            }

            // Lowercasing uses the invariant culture, so the key does not depend on the player's
            // locale. Example: " <b>Bob</b>  SMITH" becomes "bob smith".
            string lower = clean.ToLowerInvariant();
            StringBuilder builder = new StringBuilder(lower.Length);
            bool lastWasSpace = false;
            for (int index = 0; index < lower.Length; index++)
            {
                char c = lower[index];
                if (char.IsWhiteSpace(c))
                {
                    if (!lastWasSpace && builder.Length > 0)
                    {
                        builder.Append(' ');
                        lastWasSpace = true;
                    }
                }
                else
                {
                    lastWasSpace = false;
                    builder.Append(c);
                }
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Names whose keys are empty never compare equal, so two blank or all-markup names are not
        /// treated as the same player.
        /// </summary>
        internal static bool NamesEqual(string a, string b)
        {
            string ka = Normalize(a);
            string kb = Normalize(b);
            if (ka.Length == 0 || kb.Length == 0)
            {
                return false;
            }
            return string.Equals(ka, kb, StringComparison.Ordinal);
        }

        internal static bool HasFormatting(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            // Any '<' counts as formatting, even one that is not part of a tag, so "a<b" returns
            // true.
            if (raw.IndexOf('<') >= 0 || raw.IndexOf(SectionSign) >= 0)
            {
                return true;
            }
            if (LooksLikeAmpersandFormatted(raw))
            {
                return true;
            }
            // Brace colours are detected by checking whether StripBraceColor changes the string.
            return StripBraceColor(raw) != raw;
        }

        /// <summary>
        /// 判定名字是否为占位值：空白、unknown/none/null 之类，或与 steamId 相同的数字串。
        /// </summary>
        internal static bool IsPlaceholderName(string value, ulong steamId)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            string trimmed = value.Trim().Trim('[', ']', '<', '>').Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            if (string.Equals(trimmed, "unknown", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "[unknown]", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // 把同值的 Steam64 ID 当作名字的情况。
            ulong numeric;
            // The 15-character minimum keeps short numeric names from matching. A steamId of 0
            // turns this check off, so a number-only name then counts as a real name.
            if (steamId != 0 && trimmed.Length >= 15 &&
                ulong.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric) &&
                numeric == steamId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every '&lt;...&gt;' span that has at least one character inside, not just known
        /// tags. "a&lt;b&gt;c" becomes "ac", while "a&lt;&gt;c" and an unmatched "x&lt;y" are left
        /// unchanged.
        /// </summary>
        private static string StripRichText(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            int index = 0;
            while (index < value.Length)
            {
                char c = value[index];
                if (c == '<')
                {
                    int end = value.IndexOf('>', index + 1);
                    if (end > index + 1)
                    {
                        index = end + 1;
                        continue;
                    }
                }
                builder.Append(c);
                index++;
            }
            return builder.ToString();
        }

        /// <summary>
        /// 判定字符串是否使用了 &amp;相关 遗留颜色代码格式化（&amp;4 / &amp;r / &amp;#RRGGBB）。
        /// </summary>
        private static bool LooksLikeAmpersandFormatted(string value)
        {
            // Counts code-like ampersand pairs. A "&#" followed by six hex digits counts as two,
            // so one hex code is enough on its own. "R&D" counts only one code and is not treated
            // as formatted.
            int codeCount = 0;
            for (int index = 0; index + 1 < value.Length; index++)
            {
                if (value[index] != '&')
                {
                    continue;
                }

                char next = value[index + 1];
                if (next == '#')
                {
                    // This branch always continues, so "&#" without six hex digits is not counted
                    // at all.
                    if (IsHexRun(value, index + 2, 6))
                    {
                        codeCount += 2;
                    }
                    continue;
                }

                if (IsCodeChar(next))
                {
                    codeCount++;
                }
            }

            if (codeCount >= 2)
            {
                return true;
            }

            // 单个码放在名字尾部也常见（如 "Foo&r"）。
            return value.EndsWith("&r", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith("&R", StringComparison.Ordinal);
        }

        /// <summary>
        /// 剥离 §x / &amp;x 遗留颜色码。&amp; 形式下代码字符一定得是合法码，避免误伤合法 “A&amp;B” 类昵称。
        /// </summary>
        private static string StripLegacyCodes(string value, bool stripAmpersand)
        {
            // A section sign is always dropped, along with its following code if that code is
            // valid. An ampersand is dropped only when a valid code follows it. The hex forms
            // "#RRGGBB" and "xRRGGBB" skip 8 characters: the marker, the letter and six hex
            // digits. Example: "§x1A2B3CName" becomes "Name".
            StringBuilder builder = new StringBuilder(value.Length);
            int index = 0;
            while (index < value.Length)
            {
                char c = value[index];
                if (c == SectionSign || (stripAmpersand && c == '&'))
                {
                    if (index + 1 < value.Length)
                    {
                        char next = value[index + 1];
                        if (next == '#' && IsHexRun(value, index + 2, 6))
                        {
                            index += 8;
                            continue;
                        }
                        // 'x' is not in CodeChars. A "§x" without six hex digits therefore drops
                        // only the section sign and keeps the "x".
                        if (next == 'x' || next == 'X')
                        {
                            if (IsHexRun(value, index + 2, 6))
                            {
                                index += 8;
                                continue;
                            }
                        }
                        if (IsCodeChar(next))
                        {
                            index += 2;
                            continue;
                        }
                    }

                    // A section sign at the end of the text, or one followed by an invalid code,
                    // is still removed on its own. Its following character is kept.
                    if (c == SectionSign)
                    {
                        index++;
                        continue;
                    }
                    // & without a valid code is just a literal char.
                    builder.Append(c);
                    index++;
                    continue;
                }

                builder.Append(c);
                index++;
            }
            return builder.ToString();
        }

        /// <summary>
        /// 剥离行首花括号包裹的色值：`{#374C98}名字` / `{374C98}名字`。
        /// 任一匹配就去掉花括号部分，保留后面的名字。
        /// </summary>
        private static string StripBraceColor(string value)
        {
            // The shortest form, "{RRGGBB}", is exactly 8 characters, hence the length guard. If
            // the inner text is not exactly six hex digits, with or without a leading '#', the
            // string is returned unchanged. A prefix with nothing after it yields an empty string.
            if (value.Length < 8 || value[0] != '{')
            {
                return value;
            }

            int end = value.IndexOf('}', 1);
            if (end < 0)
            {
                return value;
            }

            string inner = value.Substring(1, end - 1);
            if (inner.Length == 7 && inner[0] == '#' && IsHexRun(inner, 1, 6))
            {
                // {#374C98}content
                return value.Substring(end + 1).TrimStart();
            }
            if (inner.Length == 6 && IsHexRun(inner, 0, 6))
            {
                // {374C98}content
                return value.Substring(end + 1).TrimStart();
            }

            return value;
        }

        /// <summary>
        /// 剥离名字最前面的裸 #RRGGBB 色值，支持以下变体：
        ///   <c>[#374C98]名字</c>（方括号包裹）
        ///   <c>#374C98名字</c>（色值后直接跟非 hex 字符）
        ///   <c>#374C98 名字</c>（色值后带空格、冒号、短横或下划线分隔）
        /// 色值后紧跟 hex 字符时不动字符串，避免误伤。
        /// </summary>
        private static string StripLeadingHexColor(string value)
        {
            string result = value;

            // [#RRGGBB] 方括号包裹：`[#374C98]Name`
            if (result.Length > 9 && result[0] == '[' && result[1] == '#' && result.IndexOf(']', 2) == 8 && IsHexRun(result, 2, 6))
            {
                result = result.Substring(9).TrimStart();
            }

            // The character right after the six digits must not be hex, so "#ABCDEF12" is left
            // alone instead of being cut mid-run. At most one separator character is removed.
            // Example: "#AABBCC: Bob" becomes ": Bob", then " Bob", then "Bob".
            if (result.Length > 7 && result[0] == '#' && IsHexRun(result, 1, 6) && !IsHexChar(result[7]))
            {
                result = result.Substring(7);
                if (result.Length > 0 && (result[0] == ' ' || result[0] == ':' || result[0] == '-' || result[0] == '_'))
                {
                    result = result.Substring(1);
                }
                result = result.TrimStart();
            }

            return result;
        }

        private static bool IsHexRun(string value, int start, int count)
        {
            // An out-of-range window returns false instead of throwing. Callers rely on this when
            // probing past a marker near the end of the text.
            if (start < 0 || start + count > value.Length)
            {
                return false;
            }
            for (int offset = start; offset < start + count; offset++)
            {
                if (!IsHexChar(value[offset]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsHexChar(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static bool IsCodeChar(char c)
        {
            return CodeChars.IndexOf(c) >= 0;
        }

        private static string CollapseWhitespace(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            bool lastWasSpace = false;
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                if (char.IsWhiteSpace(c))
                {
                    // Leading whitespace is dropped and each run becomes a single space. A
                    // trailing space can remain, and Clean trims it.
                    if (!lastWasSpace && builder.Length > 0)
                    {
                        builder.Append(' ');
                        lastWasSpace = true;
                    }
                }
                else
                {
                    lastWasSpace = false;
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
