namespace Telrarix.Laser.Bot.Utils
{
    // Исход проверки тэга вместе с текстом ошибки.
    public readonly struct TagCheck
    {
        public readonly TagStatus Status;
        public readonly string Tag;       // нормализованный тэг (без '#', в верхнем регистре); null — непонятый ввод вообще
        public readonly long AccountId;   // 0 — если тэг неправильный

        public TagCheck(TagStatus status, string tag, long accountId)
        {
            Status = status;
            Tag = tag;
            AccountId = accountId;
        }

        public bool IsValid
        {
            get { return Status == TagStatus.Valid; }
        }

        // Что сказать игроку, пока тэг неправильный; null — значит всё в порядке.
        public string ErrorMessage
        {
            get { return LogicTag.ErrorFor(Status); }
        }
    }

    // Арифметика тэгов игрока: клиент показывает тэг строкой, сервер внутри хранит числом
    // (accountId = (tag % 256) << 32 | (tag >> 8)).
    public static class LogicTag
    {
        /// <summary>
        /// Base-14 digit alphabet: a character's index is its digit value, and tags are read most
        /// significant digit first.
        /// </summary>
        private const string ConversionChars = "0289PYLQGRJCUV";

        /// <summary>
        /// 14^12 is about 5.7e13, so the base-14 value of any allowed tag fits in a long.
        /// </summary>
        private const int MaxTagLength = 12;

        public const string EnterTagMessage = "❔Введите тэг игрока:";

        public const string InvalidTagMessage = "❌ Неправильный тэг, введите еще раз:\n\nПример: #2PP";

        public const string LetterOMessage = "❌ Вы ввели неверный тэг (Нужно использовать цифру \"0\", а не букву \"O\"), попробуйте еще раз:";

        public const string PlayerNotFoundMessage = "❌ Такого игрока нету в базе данных, повторите еще раз:";

        /// <summary>
        /// Проверка введённого тэга: буква "O" вместо цифры "0" отдельно от любого другого
        /// недопустимого символа.
        /// </summary>
        public static TagCheck Check(string input)
        {
            string normalized = Normalize(input);
            if (string.IsNullOrEmpty(normalized))
                return new TagCheck(TagStatus.Invalid, null, 0);

            // Checked before length and alphabet, so 'O' gets its own message. Lowercase 'o' is
            // caught too, because Normalize uppercases.
            if (normalized.IndexOf('O') >= 0)
                return new TagCheck(TagStatus.LetterOInsteadOfZero, normalized, 0);

            if (normalized.Length > MaxTagLength)
                return new TagCheck(TagStatus.Invalid, normalized, 0);

            long accountId = ToId(normalized);
            // -1 signals an unknown character. A tag of only '0' digits yields 0 and is rejected
            // as well.
            if (accountId <= 0)
                return new TagCheck(TagStatus.Invalid, normalized, 0);

            return new TagCheck(TagStatus.Valid, normalized, accountId);
        }

        /// <summary>
        /// Приводит введённый пользователем тэг к виду, в котором его ожидает <see cref="ToId"/>:
        /// без пробелов, без '#', в верхнем регистре. <c>null</c>, если в строке нет ни одного значащего символа.
        /// </summary>
        public static string Normalize(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            // The buffer is sized to the input; count tracks how many characters were kept.
            char[] chars = new char[input.Length];
            int count = 0;
            foreach (char c in input)
            {
                // '#' and whitespace are dropped anywhere in the string, not only at the start.
                if (char.IsWhiteSpace(c) || c == '#')
                    continue;

                chars[count++] = char.ToUpperInvariant(c);
            }

            return count == 0 ? null : new string(chars, 0, count);
        }

        /// <summary>
        /// Тэг (без '#', в верхнем регистре) -> accountId; -1, если тэг содержит неизвестный символ
        /// или длиннее <see cref="MaxTagLength"/>.
        /// </summary>
        public static long ToId(string tag)
        {
            if (string.IsNullOrEmpty(tag) || tag.Length > MaxTagLength)
                return -1;

            long result = 0;
            foreach (char c in tag)
            {
                int digit = ConversionChars.IndexOf(c);
                if (digit < 0)
                    return -1;

                // Example: "2PP" gives digits 1, 4, 4, so (1*14 + 4)*14 + 4 = 256.
                result = result * ConversionChars.Length + digit;
            }

            // The low 8 bits of the value go to the upper 32 bits of the id. For 256, low = 0 and
            // high = 1, so the id is 1.
            int low = (int)(result % 256);
            // Only the low 31 bits of result >> 8 are kept, so high is never negative.
            int high = (int)((result >> 8) & int.MaxValue);
            // The cast to uint stops sign extension from overwriting the upper half during the OR.
            return ((long)low << 32) | (uint)high;
        }

        /// <summary>
        /// accountId -> тэг без '#'. <c>null</c>, если accountId не может быть получен из тэга.
        /// </summary>
        public static string ToTag(long accountId)
        {
            int low = (int)(accountId >> 32);
            int high = (int)accountId;

            // ToId only produces an upper half in 0..255; anything else has no tag.
            if (low < 0 || low >= 256)
                return null;

            // Reverses ToId: id 1 gives value (1 << 8) | 0 = 256, which encodes back to "2PP".
            long value = ((long)high << 8) | (uint)low;
            if (value < 0)
                return null;

            char[] tag = new char[MaxTagLength];

            // Digits are filled from the right, stopping once the quotient reaches 0, so the tag
            // never has leading '0' characters. Value 0 yields "0".
            for (int i = MaxTagLength - 1; i >= 0; i--)
            {
                tag[i] = ConversionChars[(int)(value % ConversionChars.Length)];
                value /= ConversionChars.Length;
                if (value == 0)
                    return new string(tag, i, MaxTagLength - i);
            }

            return new string(tag);
        }

        /// <summary>Тэг -> тэг с '#' в начале, как его показывает игровой клиент.</summary>
        public static string WithHash(string tag)
        {
            // Null or empty gives a lone "#".
            if (string.IsNullOrEmpty(tag))
                return "#";

            // An existing leading '#' is kept rather than doubled.
            return tag[0] == '#' ? tag : "#" + tag;
        }

        public static string ErrorFor(TagStatus status)
        {
            switch (status)
            {
                case TagStatus.LetterOInsteadOfZero: return LetterOMessage;
                case TagStatus.Invalid: return InvalidTagMessage;
                // Valid and any other status give null, which means no error.
                default: return null;
            }
        }
    }
}
