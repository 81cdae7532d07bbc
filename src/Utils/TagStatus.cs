namespace Telrarix.Laser.Bot.Utils;

/// <summary>Результат проверки введённого тэга игрока.</summary>
public enum TagStatus
{
    /// <summary>Тэг корректен.</summary>
    Valid,

    /// <summary>Тэг с ошибкой.</summary>
    Invalid,

    /// <summary>Вместо цифры ноль в тэге написана буква «О».</summary>
    LetterOInsteadOfZero,
}
