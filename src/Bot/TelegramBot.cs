/*
 * Runs a Telegram admin bot through long polling that is started by Init and ended by Stop.
 * Incoming text messages and inline-button callbacks land in HandleUpdateAsync. It answers /start
 * with a menu and hands other admin text to ResourceCommand. HandleCallback routes button presses
 * by their callback-data string: it edits the pressed message in place, checks admin rights, and
 * passes unknown data on to ResourceCommand. The keyboard builders and the stats formatter only
 * produce markup and text for those handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Telrarix.Laser.Bot.DataBase;
using Telrarix.Laser.Bot.Settings;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Telrarix.Laser.Bot.Bot.Commands;

namespace Telrarix.Laser.Bot.Bot
{
    public static class TelegramBot
    {
        /// <summary>
        /// Each value must match a case label in HandleCallback. The internal ones are also visible
        /// to other types in the assembly.
        /// </summary>
        private const string CbAdminPanel = "admin_panel";
        private const string CbServerStats = "server_stats";
        private const string CbStatsRefresh = "stats_refresh";
        internal const string CbResources = "res_menu";
        internal const string CbBackToAdmin = "back_admin";
        internal const string CbBackToMain = "back_main";

        /// <summary>
        /// Both fields are set only in Init. Because of the null-conditional call, Stop before Init
        /// does nothing.
        /// </summary>
        private static TelegramBotClient? _client;
        private static CancellationTokenSource? _cts;

        /// <summary>
        /// StartReceiving returns at once and polls in the background, using the Bot API URL from
        /// Configuration. Only message and callback-query updates are requested, so the handlers
        /// see no other update types.
        /// </summary>
        public static void Init(string token)
        {
            _client = new TelegramBotClient(new TelegramBotClientOptions(token, Configuration.Instance.BotApiUrl));
            _cts = new CancellationTokenSource();

            ReceiverOptions receiverOptions = new ReceiverOptions
            {
                AllowedUpdates = new[]
                {
                    UpdateType.Message,
                    UpdateType.CallbackQuery
                }
            };

            _client.StartReceiving(
                HandleUpdateAsync,
                HandleErrorAsync,
                receiverOptions,
                _cts.Token
            );
        }

        public static void Stop()
        {
            // Cancelling the token passed to StartReceiving ends the polling loop.
            _cts?.Cancel();
        }

        private static async Task HandleUpdateAsync(ITelegramBotClient bot, Update update, CancellationToken ct)
        {
            // Any exception here is caught and only its message is logged, so it never reaches
            // HandleErrorAsync.
            try
            {
                if (update.Message?.Text != null)
                {
                    string text = update.Message.Text;
                    // Drops arguments and the bot-name suffix. For example, "/start@somebot abc"
                    // becomes "/start@somebot" and then "/start".
                    string command = text.Split(' ')[0].Split('@')[0];

                    if (command == "/start")
                    {
                        // A message without a sender is treated as user id 0.
                        // ResourceCommand.Cancel runs before the menu is shown, as it does in the
                        // back and resources branches.
                        ResourceCommand.Cancel(update.Message.Chat.Id, update.Message.From?.Id ?? 0L);
                        await SendMainMenu(bot, update.Message.Chat.Id, update.Message.From?.Id ?? 0L, ct);
                    }
                    else if (!text.StartsWith("/") && IsAdmin(update.Message.From?.Id ?? 0L))
                    {
                        await ResourceCommand.HandleTextAsync(bot, update.Message, ct);
                    }
                }
                else if (update.CallbackQuery != null)
                {
                    await HandleCallback(bot, update.CallbackQuery, ct);
                }
            }
            catch (Exception e)
            {
                Start.Log("ошибка обработки апдейта: " + e.Message);
            }
        }

        /// <summary>
        /// API errors are logged with their Telegram error code. Any other exception is logged
        /// through ToString, which includes its stack trace.
        /// </summary>
        private static Task HandleErrorAsync(ITelegramBotClient bot, Exception exception, CancellationToken ct)
        {
            string text = exception switch
            {
                ApiRequestException apiEx => $"Telegram API error [{apiEx.ErrorCode}]: {apiEx.Message}",
                _ => exception.ToString()
            };

            Start.Log(text);
            return Task.CompletedTask;
        }

        private static bool IsAdmin(long userId)
        {
            return Configuration.Instance.IsAdmin(userId);
        }

        /// <summary>
        /// Both branches send the same prompt, but only admins get the keyboard. Other users
        /// receive the text with no buttons.
        /// </summary>
        private static async Task SendMainMenu(ITelegramBotClient bot, long chatId, long userId, CancellationToken ct)
        {
            if (IsAdmin(userId))
            {
                await bot.SendMessage(
                    chatId: chatId,
                    text: "Выбери действие:",
                    replyMarkup: MainMenuKeyboard(),
                    cancellationToken: ct
                );
            }
            else
            {
                await bot.SendMessage(
                    chatId: chatId,
                    text: "Выбери действие:",
                    cancellationToken: ct
                );
            }
        }

        private static async Task HandleCallback(ITelegramBotClient bot, CallbackQuery query, CancellationToken ct)
        {
            // Without an attached message there is nothing to edit, so the query is only
            // acknowledged to end the button's loading state.
            if (query.Message == null)
            {
                await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                return;
            }

            long userId = query.From.Id;
            long chatId = query.Message.Chat.Id;
            int messageId = query.Message.MessageId;

            // Every branch that handles a button answers the query once. The default branch skips
            // that when ResourceCommand reports that it handled the query.
            switch (query.Data)
            {
                case CbAdminPanel:
                    if (!IsAdmin(userId))
                    {
                        await Deny(bot, query, ct);
                        return;
                    }
                    // The action is logged before the edit, so the log entry remains even if the
                    // edit fails.
                    BotData.LogAdminAction(userId, "open_admin_panel");
                    await bot.EditMessageText(
                        chatId: chatId,
                        messageId: messageId,
                        text: "⚙ Панель администратора\nВыбери действие:",
                        replyMarkup: AdminPanelKeyboard(),
                        cancellationToken: ct
                    );
                    await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                    break;

                case CbServerStats:
                    if (!IsAdmin(userId))
                    {
                        await Deny(bot, query, ct);
                        return;
                    }
                    BotData.LogAdminAction(userId, "view_server_stats");
                    await bot.EditMessageText(
                        chatId: chatId,
                        messageId: messageId,
                        text: BuildStatsText(),
                        replyMarkup: StatsKeyboard(),
                        cancellationToken: ct
                    );
                    await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                    break;

                case CbStatsRefresh:
                    if (!IsAdmin(userId))
                    {
                        await Deny(bot, query, ct);
                        return;
                    }
                    // Telegram rejects an edit whose text and markup are unchanged, for example a
                    // second refresh within the same second. Every ApiRequestException is
                    // swallowed, so the "Обновлено" toast is still shown.
                    try
                    {
                        await bot.EditMessageText(
                            chatId: chatId,
                            messageId: messageId,
                            text: BuildStatsText(),
                            replyMarkup: StatsKeyboard(),
                            cancellationToken: ct
                        );
                    }
                    catch (ApiRequestException) { }
                    await bot.AnswerCallbackQuery(query.Id, "Обновлено", cancellationToken: ct);
                    break;

                case CbResources:
                    if (!IsAdmin(userId))
                    {
                        await Deny(bot, query, ct);
                        return;
                    }
                    // Calls ResourceCommand.Cancel for this chat and user before drawing the
                    // resource menu from ResourceCommand's text and keyboard.
                    ResourceCommand.Cancel(chatId, userId);
                    await bot.EditMessageText(
                        chatId: chatId,
                        messageId: messageId,
                        text: ResourceCommand.ResourcesMenuText,
                        replyMarkup: ResourceCommand.ResourcesMenuKeyboard(),
                        cancellationToken: ct
                    );
                    await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                    break;

                case CbBackToAdmin:
                    if (!IsAdmin(userId))
                    {
                        await Deny(bot, query, ct);
                        return;
                    }
                    ResourceCommand.Cancel(chatId, userId);
                    await bot.EditMessageText(
                        chatId: chatId,
                        messageId: messageId,
                        text: "⚙ Панель администратора\nВыбери действие:",
                        replyMarkup: AdminPanelKeyboard(),
                        cancellationToken: ct
                    );
                    await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                    break;

                // This branch has no admin check, so anyone can use it. Non-admins get the prompt
                // with no keyboard, as in SendMainMenu.
                case CbBackToMain:
                    ResourceCommand.Cancel(chatId, userId);
                    if (IsAdmin(userId))
                    {
                        await bot.EditMessageText(
                            chatId: chatId,
                            messageId: messageId,
                            text: "Выбери действие:",
                            replyMarkup: MainMenuKeyboard(),
                            cancellationToken: ct
                        );
                    }
                    else
                    {
                        await bot.EditMessageText(
                            chatId: chatId,
                            messageId: messageId,
                            text: "Выбери действие:",
                            cancellationToken: ct
                        );
                    }
                    await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                    break;

                default:
                    // Unknown callback data is admin-only. ResourceCommand is tried first, and the
                    // query is answered here only when it returns false.
                    if (!IsAdmin(userId))
                    {
                        await Deny(bot, query, ct);
                        return;
                    }
                    if (await ResourceCommand.HandleCallbackAsync(bot, query, ct))
                        return;
                    await bot.AnswerCallbackQuery(query.Id, cancellationToken: ct);
                    break;
            }
        }

        private static async Task Deny(ITelegramBotClient bot, CallbackQuery query, CancellationToken ct)
        {
            // With showAlert set, the refusal appears as a popup instead of a short toast.
            await bot.AnswerCallbackQuery(
                query.Id,
                "Нет доступа.",
                showAlert: true,
                cancellationToken: ct
            );
        }

        private static InlineKeyboardMarkup MainMenuKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new[] { InlineKeyboardButton.WithCallbackData("⚙ Панель Админа", CbAdminPanel) }
            });
        }

        /// <summary>
        /// Each inner list is one keyboard row, so the three buttons stack vertically.
        /// </summary>
        private static InlineKeyboardMarkup AdminPanelKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData("📝 Статистика сервера", CbServerStats)
                },
                new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData("💰 Ресурсы", CbResources)
                },
                new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData("⬅️ Назад", CbBackToMain)
                }
            });
        }

        private static InlineKeyboardMarkup StatsKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData("🔄 Обновить", CbStatsRefresh)
                },
                new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData("⬅️ Назад", CbBackToAdmin)
                }
            });
        }

        private static string BuildStatsText()
        {
            // Private bytes are converted to whole megabytes by integer division. For example,
            // 157286400 bytes gives 150 MB.
            long ramMb = Process.GetCurrentProcess().PrivateMemorySize64 / (1024 * 1024);
            int online = Start.GetOnlineCount();
            // Uses local time against Start.ProcessStartTime. FormatUptime clamps the result if it
            // comes out negative.
            TimeSpan uptime = DateTime.Now - Start.ProcessStartTime;

            return "📝 Статистика сервера\n\n" +
                   $"Используется RAM: {ramMb} MB\n" +
                   $"Онлайн: {online}\n" +
                   $"Аптайм: {FormatUptime(uptime)}";
        }

        /// <summary>
        /// Formats uptime in Russian. For example, 90061 s gives "1 день 1 час 1 минута 1 секунда",
        /// 3605 s gives "1 час 0 минут 5 секунд", and 125 s gives "2 минуты 5 секунд".
        /// </summary>
        private static string FormatUptime(TimeSpan ts)
        {
            long totalSeconds = (long)ts.TotalSeconds;
            // Setting the clock back can make the span negative, which would produce negative
            // counts.
            if (totalSeconds < 0) totalSeconds = 0;

            long days = totalSeconds / 86400;
            long hours = (totalSeconds % 86400) / 3600;
            long minutes = (totalSeconds % 3600) / 60;
            long seconds = totalSeconds % 60;

            // Under a minute, only seconds are shown, for example "45 секунд".
            if (totalSeconds < 60)
                return $"{seconds} {Plural(seconds, "секунда", "секунды", "секунд")}";

            List<string> parts = new List<string>();
            if (days > 0)
                parts.Add($"{days} {Plural(days, "день", "дня", "дней")}");
            // Hours are shown whenever days are, even as zero. Minutes and seconds are always
            // shown once the total reaches 60 s.
            if (days > 0 || hours > 0)
                parts.Add($"{hours} {Plural(hours, "час", "часа", "часов")}");
            parts.Add($"{minutes} {Plural(minutes, "минута", "минуты", "минут")}");
            parts.Add($"{seconds} {Plural(seconds, "секунда", "секунды", "секунд")}");

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Picks the Russian plural form. Numbers ending in 11–14 take many (12 → секунд).
        /// Otherwise a last digit of 1 takes one (21 → секунда), 2–4 takes few (23 → секунды), and
        /// anything else takes many.
        /// </summary>
        private static string Plural(long n, string one, string few, string many)
        {
            long mod100 = n % 100;
            long mod10 = n % 10;
            if (mod100 >= 11 && mod100 <= 14) return many;
            if (mod10 == 1) return one;
            if (mod10 >= 2 && mod10 <= 4) return few;
            return many;
        }
    }
}
