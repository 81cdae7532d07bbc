using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using Telrarix.Laser.Bot.DataBase;
using Telrarix.Laser.Bot.Utils;
using static Telrarix.Laser.Bot.Start;

namespace Telrarix.Laser.Bot.Bot.Commands;

/// <summary>
/// Общая логика «числовых» ресурсов (гемы, золото...): кнопка в меню «Ресурсы», затем один сценарий
/// выдачи / изъятия / просмотра: тэг игрока -> кол-во -> подтверждение. Минимальное кол-во — 1.
/// Конкретный ресурс задаёт подкласс, добавленный в <see cref="All"/>.
/// </summary>
public abstract class ResourceCommand
{
    /// <summary>Текст главного сообщения раздела «Ресурсы» (экран со списком видов ресурсов).</summary>
    public const string ResourcesMenuText = "💰 Ресурсы\nВыберите ресурс:";

    /// <summary>Подпись кнопки отмены у клавиатуры подтверждения / ввода.</summary>
    protected const string CancelButton = "❌ Отмена";

    /// <summary>Подпись кнопки «Назад» у клавиатуры подтверждения / ввода.</summary>
    protected const string BackButton = "⬅\uFE0F Назад";

    /// <summary>Подпись кнопки «Главное меню» у клавиатуры после выполненного действия.</summary>
    protected const string MainMenuButton = "➡\uFE0F Главное меню";

    /// <summary>Сообщение об ошибке: введённое «количество» — не число.</summary>
    protected const string AmountNotANumberMessage = "❌ Количество должно быть числом, введите еще раз:";

    /// <summary>Сообщение об ошибке: введено количество меньше минимального (1).</summary>
    protected const string AmountTooSmallMessage = "❌ Минимальное количество должно быть от 1, введите еще раз:";

    /// <summary>Сообщение об ошибке: слишком большое количество.</summary>
    protected const string AmountTooBigMessage = "❌ Слишком большое количество, введите еще раз:";

    /// <summary>Сообщение об ошибке, если изменить баланс не удалось (аккаунт не найден).</summary>
    protected const string ChangeFailedMessage = "❌ Не удалось изменить баланс — аккаунт не найден.";

    /// <summary>
    /// One dialog per user per chat, keyed by DialogKey and shared by all resources. Starting a new
    /// dialog replaces any pending one, even one owned by another resource.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dialog> Dialogs = new();

    /// <summary>
    /// Built on the first read of All. The array order is the order of the buttons on the
    /// "Resources" screen.
    /// </summary>
    private static ResourceCommand[]? _all;

    /// <summary>Ключ ресурса (для callback-данных и имён в логи).</summary>
    protected abstract string Key { get; }

    /// <summary>Подпись кнопки ресурса на главном экране раздела (например «💎 Гемы»).</summary>
    public abstract string MenuButtonText { get; }

    /// <summary>Текст главного экрана после выбора ресурса (выбор действия).</summary>
    protected abstract string ActionsText { get; }

    /// <summary>Подпись кнопки «выдать» на главном экране ресурса.</summary>
    protected abstract string GiveButtonText { get; }

    /// <summary>Подпись кнопки «изъять» на главном экране ресурса.</summary>
    protected abstract string TakeButtonText { get; }

    /// <summary>Подпись кнопки «посмотреть» на главном экране ресурса.</summary>
    protected abstract string ViewButtonText { get; }

    /// <summary>Запрос количества для выдачи (после ввода тэга).</summary>
    protected abstract string GiveAmountText(PlayerInfo player);

    /// <summary>Запрос количества для изъятия (после ввода тэга).</summary>
    protected abstract string TakeAmountText(PlayerInfo player);

    /// <summary>Текст, когда игрок найден, но действие — просмотр.</summary>
    protected abstract string ViewText(PlayerInfo player);

    /// <summary>Главное сообщение после успешной выдачи.</summary>
    protected abstract string GiveResultText(ResourceChange change);

    /// <summary>Главное сообщение после успешного изъятия.</summary>
    protected abstract string TakeResultText(ResourceChange change);

    /// <summary>Меняет баланс аккаунта (положительное — выдача, отрицательное — изъятие).</summary>
    protected abstract ResourceChange Change(long accountId, int delta);

    /// <summary>Все зарегистрированные ресурсы (в порядке экрана раздела).</summary>
    public static ResourceCommand[] All => _all ??= new ResourceCommand[]
    {
        GemsCommand.Instance,
        GoldCommand.Instance,
    };

    /// <summary>
    /// Callback-данные кнопки открытия этого ресурса. Её показывает сам раздел «Ресурсы» —
    /// ресурсы не добавляются в главное меню отдельными кнопками.
    /// </summary>
    public string CbOpen => "res_" + Key;
    /// <summary>
    /// Every callback string is "res_" + Key plus a suffix, so Keys must differ between resources.
    /// HandleCallbackAsync stops at the first resource whose strings match.
    /// </summary>
    private string CbGive => "res_" + Key + "_give";
    private string CbTake => "res_" + Key + "_take";
    private string CbView => "res_" + Key + "_view";
    private string CbCancel => "res_" + Key + "_cancel";
    private string CbBackToTag => "res_" + Key + "_backtag";

    /// <summary>Пробует обработать callback диалога/действий; ложь, если callback не от ресурсов.</summary>
    public static async Task<bool> HandleCallbackAsync(ITelegramBotClient bot, CallbackQuery query, CancellationToken ct)
    {
        // Each resource compares the data only against its own callback strings. The first match
        // consumes the query.
        foreach (ResourceCommand command in All)
        {
            if (await command.HandleOwnCallbackAsync(bot, query, ct))
                return true;
        }
        return false;
    }

    /// <summary>Пробует обработать текст сообщения как ответ на запрос тэга/количества; ложь, если диалога нет.</summary>
    public static async Task<bool> HandleTextAsync(ITelegramBotClient bot, Message message, CancellationToken ct)
    {
        long chatId = message.Chat.Id;
        // A message without From maps to user 0.
        long userId = message.From?.Id ?? 0;

        // Returning false lets other handlers process text that is not part of a resource dialog.
        if (!Dialogs.TryGetValue(DialogKey(chatId, userId), out Dialog? dialog))
            return false;

        // The static entry point routes the input through dialog.Owner, so the resource that
        // opened the dialog handles it.
        if (dialog.Step == DialogStep.Tag)
            await dialog.Owner.OnTagAsync(bot, dialog, userId, message.Text, ct);
        else
            await dialog.Owner.OnAmountAsync(bot, dialog, userId, message.Text, ct);

        return true;
    }

    /// <summary>Сбрасывает диалог пользователя.</summary>
    public static void Cancel(long chatId, long userId)
    {
        Dialogs.TryRemove(DialogKey(chatId, userId), out _);
    }

    private static string DialogKey(long chatId, long userId)
    {
        return $"{chatId}:{userId}";
    }

    /// <summary>
    /// Expects a query that carries both Data and Message.
    /// </summary>
    private async Task<bool> HandleOwnCallbackAsync(ITelegramBotClient bot, CallbackQuery query, CancellationToken ct)
    {
        string data = query.Data!;
        long chatId = query.Message!.Chat.Id;
        long userId = query.From.Id;
        int messageId = query.Message.MessageId;

        if (data == CbOpen)
        {
            // Opening a resource drops any pending dialog, so a stale tag or amount prompt no
            // longer captures the user's next message.
            Cancel(chatId, userId);
            await Edit(bot, chatId, messageId, ActionsText, ActionsKeyboard(), ct);
            await Ack(bot, query, ct);
            return true;
        }

        if (data == CbGive || data == CbTake || data == CbView)
        {
            ResourceAction action = data == CbGive ? ResourceAction.Give :
                                    data == CbTake ? ResourceAction.Take : ResourceAction.View;

            // The pressed menu message becomes the prompt. It is edited into the tag request here,
            // and Prompt deletes it on the next reply.
            Dialogs[DialogKey(chatId, userId)] = new Dialog
            {
                Owner = this,
                Action = action,
                Step = DialogStep.Tag,
                ChatId = chatId,
                PromptMessageId = messageId
            };

            await Edit(bot, chatId, messageId, LogicTag.EnterTagMessage, CancelKeyboard(), ct);
            await Ack(bot, query, ct);
            return true;
        }

        if (data == CbBackToTag)
        {
            // Back works only while this resource owns the dialog. After cancel, completion or a
            // switch to another resource, it falls back to the actions screen.
            if (Dialogs.TryGetValue(DialogKey(chatId, userId), out Dialog? dialog) && dialog.Owner == this)
            {
                dialog.Step = DialogStep.Tag;
                // The tag has to be entered again before any amount is accepted.
                dialog.AccountId = 0;
                // The button may sit on a newer message than the stored prompt, so the edited
                // message becomes the one Prompt deletes next.
                dialog.PromptMessageId = messageId;

                await Edit(bot, chatId, messageId, LogicTag.EnterTagMessage, CancelKeyboard(), ct);
            }
            else
            {
                await Edit(bot, chatId, messageId, ActionsText, ActionsKeyboard(), ct);
            }

            await Ack(bot, query, ct);
            return true;
        }

        if (data == CbCancel)
        {
            Cancel(chatId, userId);
            await Edit(bot, chatId, messageId, ActionsText, ActionsKeyboard(), ct);
            await Ack(bot, query, ct, "Отменено");
            return true;
        }

        return false;
    }

    private async Task OnTagAsync(ITelegramBotClient bot, Dialog dialog, long userId, string? input, CancellationToken ct)
    {
        // Null text, such as a sticker or photo, normalizes to null and is reported as an invalid
        // tag.
        TagCheck check = LogicTag.Check(input);
        if (!check.IsValid)
        {
            // The step stays at Tag, so the next message is read as a tag again.
            await Prompt(bot, dialog, check.ErrorMessage, CancelKeyboard(), ct);
            return;
        }

        PlayerInfo? player = GetPlayer(check.AccountId);
        if (player == null)
        {
            await Prompt(bot, dialog, LogicTag.PlayerNotFoundMessage, CancelKeyboard(), ct);
            return;
        }

        if (dialog.Action == ResourceAction.View)
        {
            // Viewing is one-shot: the dialog is removed before replying. The local reference
            // still carries ChatId and PromptMessageId for Prompt.
            Cancel(dialog.ChatId, userId);
            BotData.LogAdminAction(userId, LogActionName(ResourceAction.View), LogicTag.WithHash(player.Tag));
            await Prompt(bot, dialog, ViewText(player), MainMenuKeyboard(), ct);
            return;
        }

        // Only the account id is carried into the amount step. Change receives it, not the tag
        // text.
        dialog.AccountId = player.AccountId;
        dialog.Step = DialogStep.Amount;

        string amountText = dialog.Action == ResourceAction.Give ? GiveAmountText(player) : TakeAmountText(player);

        await Prompt(bot, dialog, amountText, AmountKeyboard(), ct);
    }

    private async Task OnAmountAsync(ITelegramBotClient bot, Dialog dialog, long userId, string? input, CancellationToken ct)
    {
        if (!TryParseAmount(input, out int amount, out string? error))
        {
            await Prompt(bot, dialog, error!, CancelKeyboard(), ct);
            return;
        }

        // TryParseAmount limits amount to 1..int.MaxValue, so -amount always fits in an int. For
        // example, taking 5 gives a delta of -5.
        int delta = dialog.Action == ResourceAction.Give ? amount : -amount;
        ResourceChange change = Change(dialog.AccountId, delta);

        // The dialog ends whether or not Change succeeds. A failed change requires starting over
        // from the actions screen.
        Cancel(dialog.ChatId, userId);

        // Both a null result and a result without Player are reported as a missing account.
        if (change?.Player == null)
        {
            await Prompt(bot, dialog, ChangeFailedMessage, MainMenuKeyboard(), ct);
            return;
        }

        // Log detail is the tag and the balance transition, e.g. "#2PP 10->15".
        BotData.LogAdminAction(userId, LogActionName(dialog.Action), $"{LogicTag.WithHash(change.Player.Tag)} {change.OldValue}->{change.NewValue}");

        string resultText = dialog.Action == ResourceAction.Give ? GiveResultText(change) : TakeResultText(change);

        await Prompt(bot, dialog, resultText, MainMenuKeyboard(), ct);
    }

    private static bool TryParseAmount(string? input, out int amount, out string? error)
    {
        amount = 0;
        error = null;

        // Ordinary and non-breaking spaces are removed anywhere, so "1 000" parses as 1000. Trim
        // only affects other whitespace at the ends.
        string normalized = (input ?? string.Empty).Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Trim();

        // Parsing as long lets values above int range get the "too big" message rather than "not a
        // number". Input beyond long range is still reported as not a number.
        if (!long.TryParse(normalized, out long value))
        {
            error = AmountNotANumberMessage;
            return false;
        }

        if (value < 1)
        {
            error = AmountTooSmallMessage;
            return false;
        }

        if (value > int.MaxValue)
        {
            error = AmountTooBigMessage;
            return false;
        }

        amount = (int)value;
        return true;
    }

    private string LogActionName(ResourceAction action)
    {
        // Produces Key + "_" + the lowercased action name, e.g. Key + "_take".
        return Key + "_" + action.ToString().ToLowerInvariant();
    }

    private static async Task Prompt(ITelegramBotClient bot, Dialog dialog, string text, InlineKeyboardMarkup keyboard, CancellationToken ct)
    {
        // The old prompt is deleted and a new one is sent, so the prompt always sits below the
        // user's latest reply. 0 means there is nothing to delete.
        if (dialog.PromptMessageId != 0)
        {
            try
            {
                await bot.DeleteMessage(new ChatId(dialog.ChatId), dialog.PromptMessageId, ct);
            }
            catch (Exception)
            {
            }
            // Cleared before sending, so a failed SendMessage does not leave an id that was
            // already deleted.
            dialog.PromptMessageId = 0;
        }

        Message sent = await bot.SendMessage(new ChatId(dialog.ChatId), text, replyMarkup: keyboard, cancellationToken: ct);
        dialog.PromptMessageId = sent.MessageId;
    }

    private static async Task Edit(ITelegramBotClient bot, long chatId, int messageId, string text, InlineKeyboardMarkup keyboard, CancellationToken ct)
    {
        try
        {
            // Telegram rejects some edits, for example when the text and keyboard are unchanged.
            // Such errors are swallowed so the callback is still answered.
            await bot.EditMessageText(new ChatId(chatId), messageId, text, replyMarkup: keyboard, cancellationToken: ct);
        }
        catch (ApiRequestException)
        {
        }
    }

    private static Task Ack(ITelegramBotClient bot, CallbackQuery query, CancellationToken ct, string? text = null)
    {
        // Answering stops the button's loading state in the client. Non-null text is shown as a
        // short notification.
        return bot.AnswerCallbackQuery(query.Id, text, cancellationToken: ct);
    }

    /// <summary>Главная клавиатура раздела «Ресурсы»: по кнопке на каждый ресурс + «Назад» в админ-меню.</summary>
    public static InlineKeyboardMarkup ResourcesMenuKeyboard()
    {
        List<List<InlineKeyboardButton>> rows = new();

        foreach (ResourceCommand command in All)
        {
            rows.Add(new List<InlineKeyboardButton>
            {
                InlineKeyboardButton.WithCallbackData(command.MenuButtonText, command.CbOpen)
            });
        }

        // The back button is always the last row, below the resource buttons.
        rows.Add(new List<InlineKeyboardButton>
        {
            InlineKeyboardButton.WithCallbackData(BackButton, TelegramBot.CbBackToAdmin)
        });

        return new InlineKeyboardMarkup(rows);
    }

    private InlineKeyboardMarkup ActionsKeyboard()
    {
        return new InlineKeyboardMarkup(new List<List<InlineKeyboardButton>>
        {
            new() { InlineKeyboardButton.WithCallbackData(GiveButtonText, CbGive) },
            new() { InlineKeyboardButton.WithCallbackData(TakeButtonText, CbTake) },
            new() { InlineKeyboardButton.WithCallbackData(ViewButtonText, CbView) },
            new() { InlineKeyboardButton.WithCallbackData(BackButton, TelegramBot.CbResources) }
        });
    }

    private InlineKeyboardMarkup CancelKeyboard()
    {
        return new InlineKeyboardMarkup(new[]
        {
            new[] { InlineKeyboardButton.WithCallbackData(CancelButton, CbCancel) }
        });
    }

    private InlineKeyboardMarkup AmountKeyboard()
    {
        return new InlineKeyboardMarkup(new List<List<InlineKeyboardButton>>
        {
            new() { InlineKeyboardButton.WithCallbackData(CancelButton, CbCancel) },
            new() { InlineKeyboardButton.WithCallbackData(BackButton, CbBackToTag) }
        });
    }

    private static InlineKeyboardMarkup MainMenuKeyboard()
    {
        return new InlineKeyboardMarkup(new[]
        {
            new[] { InlineKeyboardButton.WithCallbackData(MainMenuButton, TelegramBot.CbBackToMain) }
        });
    }

    /// <summary>Никнейм игрока или плейсхолдер, если в базе его нет.</summary>
    protected static string Nick(PlayerInfo? player)
    {
        // Names that are null, empty or only whitespace are shown as the placeholder.
        return string.IsNullOrWhiteSpace(player?.Name) ? "(без ника)" : player!.Name!;
    }

    /// <summary>Тэг игрока с символом '#'.</summary>
    protected static string Tag(PlayerInfo? player)
    {
        return LogicTag.WithHash(player?.Tag);
    }

    /// <summary>
    /// Mutable state of one dialog. Handlers update it in place while it stays in Dialogs.
    /// </summary>
    private sealed class Dialog
    {
        public ResourceCommand Owner = null!;
        public ResourceAction Action;
        public DialogStep Step;
        public long ChatId;
        /// <summary>
        /// 0 means no prompt message is currently shown.
        /// </summary>
        public int PromptMessageId;
        /// <summary>
        /// Stays 0 until a tag is accepted.
        /// </summary>
        public long AccountId;
    }

    private enum DialogStep
    {
        Tag,
        Amount,
    }
}

/// <summary>Что именно делать с ресурсом после ввода тэга.</summary>
public enum ResourceAction
{
    /// <summary>Выдать ресурсы игроку.</summary>
    Give,

    /// <summary>Изъять ресурсы у игрока.</summary>
    Take,

    /// <summary>Просто посмотреть сумму ресурсов игрока.</summary>
    View,
}
