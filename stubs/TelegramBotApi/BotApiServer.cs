// Stand-in for the Telegram Bot API (a local Bot API server): serves the calls that Telrarix.Laser.Bot makes
// (getUpdates, sendMessage, editMessageText, deleteMessage, answerCallbackQuery) over HttpListener, keeps the
// chats in memory and plays the users' side: their texts and button presses are queued as updates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TelegramBotApi
{
    public sealed class BotMessage
    {
        public long ChatId;
        public int MessageId;
        public long Date;
        public string Text;
        public JsonNode ReplyMarkup;

        // Кнопки сообщения: (подпись, callback_data).
        public IEnumerable<(string Label, string Data)> Buttons
        {
            get
            {
                foreach (JsonNode row in ReplyMarkup?["inline_keyboard"]?.AsArray() ?? new JsonArray())
                    foreach (JsonNode button in row.AsArray())
                        yield return ((string)button["text"], (string)button["callback_data"]);
            }
        }

        /// <summary>
        /// The message JSON has no "from" field and always reports a private chat, while the real
        /// API's sent and edited messages name the bot as sender.
        /// </summary>
        public JsonObject ToJson()
        {
            return new JsonObject
            {
                ["message_id"] = MessageId,
                ["date"] = Date,
                ["chat"] = new JsonObject { ["id"] = ChatId, ["type"] = "private" },
                ["text"] = Text,
                ["reply_markup"] = ReplyMarkup?.DeepClone(),
            };
        }
    }

    public sealed class CallbackAnswer
    {
        public string CallbackQueryId;
        public string Text;
        public bool ShowAlert;
    }

    public sealed class BotApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _log;
        private readonly object _lock = new object();
        private readonly List<JsonObject> _updates = new List<JsonObject>();
        private readonly Dictionary<long, List<BotMessage>> _chats = new Dictionary<long, List<BotMessage>>();
        private TaskCompletionSource _queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _lastUpdateId;
        private long _confirmedOffset;
        private int _lastMessageId;
        private int _lastCallbackId;

        public CallbackAnswer LastAnswer { get; private set; }

        public BotApiServer(int port, TextWriter log = null)
        {
            _log = log;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => HandleAsync(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        // Пользователь пишет текст в свой личный чат с ботом (id чата = id пользователя).
        public void SendText(long userId, string text)
        {
            lock (_lock)
            {
                JsonObject message = new BotMessage { ChatId = userId, MessageId = ++_lastMessageId, Date = Now(), Text = text }.ToJson();
                message["from"] = User(userId);
                Queue(new JsonObject { ["message"] = message });
            }
        }

        // Пользователь нажимает кнопку с этими данными на самом новом сообщении чата, где она есть.
        // Если её нет нигде — так и говорит и жмёт её на самом новом сообщении (как старую кнопку); false — чат пуст.
        public bool Press(long userId, string data)
        {
            lock (_lock)
            {
                List<BotMessage> chat = ChatOf(userId);
                BotMessage target = chat.LastOrDefault(m => m.Buttons.Any(b => b.Data == data));
                if (target == null)
                {
                    target = chat.LastOrDefault();
                    _log?.WriteLine(target == null
                        ? $"   в чате {userId} нет сообщений — нажимать нечего"
                        : $"   в чате {userId} ни одно сообщение не показывает кнопку {data}; нажата на сообщении {target.MessageId}");
                    if (target == null)
                        return false;
                }

                Queue(new JsonObject
                {
                    ["callback_query"] = new JsonObject
                    {
                        ["id"] = (++_lastCallbackId).ToString(),
                        ["from"] = User(userId),
                        ["message"] = target.ToJson(),
                        ["chat_instance"] = userId.ToString(),
                        ["data"] = data,
                    }
                });
                return true;
            }
        }

        // Сообщения бота в чате, от старых к новым.
        public List<BotMessage> Messages(long chatId)
        {
            lock (_lock)
                return ChatOf(chatId).ToList();
        }

        // Ждёт, пока бот не обработает все поставленные в очередь апдейты (он подтверждает их offset'ом
        // следующего getUpdates); false — если не успел за limit.
        public bool WaitUntilHandled(TimeSpan limit)
        {
            DateTime deadline = DateTime.UtcNow + limit;
            lock (_lock)
            {
                while (_confirmedOffset <= _lastUpdateId)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left))
                        return _confirmedOffset > _lastUpdateId;
                }
                return true;
            }
        }

        private void Queue(JsonObject update)
        {
            update["update_id"] = ++_lastUpdateId;
            _updates.Add(update);
            _queued.TrySetResult();
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                // Any path segment that starts with "bot" is accepted without checking the token,
                // whereas the real API rejects an invalid token with 401 Unauthorized.
                string[] path = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
                JsonNode body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    string text = await reader.ReadToEndAsync();
                    body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
                }

                JsonNode result;
                string error;
                if (path.Length != 2 || !path[0].StartsWith("bot"))
                    (result, error) = (null, "Not Found");
                else if (path[1] == "getUpdates")
                    (result, error) = (await GetUpdatesAsync(body), null);
                else
                    lock (_lock)
                        (result, error) = Call(path[1], body);

                JsonObject response = error == null
                    ? new JsonObject { ["ok"] = true, ["result"] = result }
                    : new JsonObject { ["ok"] = false, ["error_code"] = error == "Not Found" ? 404 : 400, ["description"] = error };
                byte[] bytes = Encoding.UTF8.GetBytes(response.ToJsonString());
                context.Response.StatusCode = error == null ? 200 : error == "Not Found" ? 404 : 400;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        private async Task<JsonNode> GetUpdatesAsync(JsonNode body)
        {
            // Only offset and timeout are read: limit and allowed_updates are ignored, so every
            // pending update is returned at once, while the real API returns at most 100 by
            // default.
            long offset = (long?)body["offset"] ?? 0;
            DateTime deadline = DateTime.UtcNow.AddSeconds((int?)body["timeout"] ?? 0);
            while (true)
            {
                Task queued;
                TimeSpan left;
                lock (_lock)
                {
                    if (offset > _confirmedOffset)
                    {
                        _confirmedOffset = offset;
                        _updates.RemoveAll(u => (int)u["update_id"] < offset);
                        Monitor.PulseAll(_lock);
                    }
                    left = deadline - DateTime.UtcNow;
                    if (_updates.Count > 0 || left <= TimeSpan.Zero)
                        return new JsonArray(_updates.Select(u => (JsonNode)u.DeepClone()).ToArray());
                    if (_queued.Task.IsCompleted)
                        _queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    queued = _queued.Task;
                }
                await Task.WhenAny(queued, Task.Delay(left));
            }
        }

        private (JsonNode Result, string Error) Call(string method, JsonNode body)
        {
            long chatId = (long?)body["chat_id"] ?? 0;
            int messageId = (int?)body["message_id"] ?? 0;
            BotMessage message = ChatOf(chatId).FirstOrDefault(m => m.MessageId == messageId);

            switch (method)
            {
                // Any chat_id is accepted and a chat is created for it, and a missing text is
                // stored as null; the real API answers 400 for an unknown chat or empty text.
                case "sendMessage":
                    message = new BotMessage
                    {
                        ChatId = chatId, MessageId = ++_lastMessageId, Date = Now(),
                        Text = (string)body["text"], ReplyMarkup = body["reply_markup"]?.DeepClone(),
                    };
                    ChatOf(chatId).Add(message);
                    Print(method, message);
                    return (message.ToJson(), null);

                // Only chat_id with message_id is matched (inline_message_id is ignored), and the
                // edited message gets no edit_date, unlike the real API.
                case "editMessageText":
                    if (message == null)
                        return (null, "Bad Request: message to edit not found");
                    JsonNode markup = body["reply_markup"]?.DeepClone();
                    if (message.Text == (string)body["text"] && markup?.ToJsonString() == message.ReplyMarkup?.ToJsonString())
                        return (null, "Bad Request: message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
                    message.Text = (string)body["text"];
                    message.ReplyMarkup = markup;
                    Print(method, message);
                    return (message.ToJson(), null);

                case "deleteMessage":
                    if (message == null)
                        return (null, "Bad Request: message to delete not found");
                    // Only the bot's own messages are kept, so deleting a user's message fails
                    // here, while the real API lets a bot delete incoming messages in a private
                    // chat.
                    ChatOf(chatId).Remove(message);
                    _log?.WriteLine($"<- deleteMessage chat {chatId} message {messageId}");
                    return (true, null);

                // Any callback_query_id is accepted, even an unknown or stale one, whereas the
                // real API answers 400 for an invalid or expired query id.
                case "answerCallbackQuery":
                    LastAnswer = new CallbackAnswer
                    {
                        CallbackQueryId = (string)body["callback_query_id"],
                        Text = (string)body["text"],
                        ShowAlert = (bool?)body["show_alert"] ?? false,
                    };
                    _log?.WriteLine($"<- answerCallbackQuery {LastAnswer.CallbackQueryId}: {LastAnswer.Text ?? "(без текста)"}{(LastAnswer.ShowAlert ? " [alert]" : "")}");
                    return (true, null);

                default:
                    return (null, "Not Found");
            }
        }

        private void Print(string method, BotMessage message)
        {
            if (_log == null)
                return;
            _log.WriteLine($"<- {method} chat {message.ChatId} message {message.MessageId}:");
            _log.WriteLine("   " + message.Text?.Replace("\n", "\n   "));
            foreach ((string label, string data) in message.Buttons)
                _log.WriteLine($"   [{label}] {data}");
        }

        private List<BotMessage> ChatOf(long chatId)
        {
            if (!_chats.TryGetValue(chatId, out List<BotMessage> chat))
                _chats[chatId] = chat = new List<BotMessage>();
            return chat;
        }

        private static JsonObject User(long userId)
        {
            return new JsonObject { ["id"] = userId, ["is_bot"] = false, ["first_name"] = "User " + userId };
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
