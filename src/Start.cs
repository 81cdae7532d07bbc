/*
 * Entry point of the bot and its bridge to an optional host server. Run loads and checks the
 * config, resolves database settings with help from the ServerLink, initialises BotData and then
 * the Telegram bot, and at the first failure logs and returns instead of throwing. The link passed
 * to Run is kept in Server, and the static wrappers call its delegates, turning a missing link, a
 * missing delegate or a thrown exception into 0 or null so callers only need to check for those
 * values.
 */
using System;
using System.Diagnostics;
using Telrarix.Laser.Bot.Bot;
using Telrarix.Laser.Bot.DataBase;
using Telrarix.Laser.Bot.Settings;

namespace Telrarix.Laser.Bot
{
    // Что сервер отдаёт боту и что бот просит у сервера. Всё — по желанию: без подключения к серверу
    // обёртки в Start просто возвращают пустой результат.
    public class ServerLink
    {
        // Данные БД самого сервера — чтобы использовать те же, что и в config.json сервера.
        public string DatabaseUsername;     // "database_username"
        public string DatabasePassword;     // "database_password"
        public string DatabaseName;         // "database_name"

        /// <summary>
        /// Each delegate may be left null; the Start wrappers then return 0 or null without calling
        /// it.
        /// </summary>
        public Func<int> GetOnlineCount;
        public Func<long, PlayerInfo> GetPlayer;
        public Func<long, int, ResourceChange> ChangeGems;
        public Func<long, int, ResourceChange> ChangeGold;
    }

    public class PlayerInfo
    {
        public long AccountId;
        public string Tag;
        public string Name;
        public int Gems;
        public int Gold;
    }

    public class ResourceChange
    {
        public PlayerInfo Player;
        public int OldValue;
        public int NewValue;
        public int Applied;
    }

    public static class Start
    {
        /// <summary>
        /// Stays null when Run gets no server; every wrapper below checks for that.
        /// </summary>
        public static ServerLink Server { get; private set; }

        public static DateTime ProcessStartTime { get; private set; }

        public static void Run(ServerLink server = null)
        {
            Server = server;
            // The operating system's start time of the current process, recorded on each Run.
            ProcessStartTime = Process.GetCurrentProcess().StartTime;

            try
            {
                // Both finding and parsing the file fail into this catch, so a missing or
                // malformed config stops Run with one log line.
                Configuration.Instance = Configuration.LoadFromFile(Configuration.FindOwnConfigPath());
            }
            catch (Exception ex)
            {
                Log("не удалось загрузить config.json: " + ex.Message);
                return;
            }

            // An empty token, or one equal to this exact literal, stops startup before any
            // database work.
            if (string.IsNullOrWhiteSpace(Configuration.Instance.BotToken) ||
                Configuration.Instance.BotToken == "PUT_YOUR_TELEGRAM_BOT_TOKEN_HERE")
            {
                Log("bot_token не задан в config.json — бот не запущен.");
                return;
            }

            try
            {
                // Resolution and table creation share one catch, so a missing default credential,
                // a bad port and a refused connection all end in the same log message.
                Configuration.ResolvedMySql db = Configuration.Instance.ResolveMySql(server);
                BotData.Init(db, Configuration.Instance.TablePrefix);
            }
            catch (Exception ex)
            {
                Log("не удалось подключиться к базе данных: " + ex.Message);
                return;
            }

            try
            {
                // Runs only after BotData is initialised.
                TelegramBot.Init(Configuration.Instance.BotToken);
            }
            catch (Exception ex)
            {
                Log("не удалось запустить телеграм-бота: " + ex.Message);
                return;
            }

            // Reaching here means every step succeeded; an empty admin list only changes the
            // message.
            Log(Configuration.Instance.HasAdmins
                ? "бот запущен."
                : "бот запущен, но telegram_admins пуст — панель админа никому не будет видна.");
        }

        // Обёртки, чтобы сбой или неподключение сервера не роняли бот.
        public static int GetOnlineCount()
        {
            // Checks the delegate as well as the link, and any exception from the server yields 0,
            // the same as having no server.
            try { return Server?.GetOnlineCount != null ? Server.GetOnlineCount() : 0; }
            catch { return 0; }
        }

        public static PlayerInfo GetPlayer(long accountId)
        {
            // Null means no server, no delegate or a server error; only the error case is logged.
            return Invoke(Server?.GetPlayer, accountId, "GetPlayer");
        }

        public static ResourceChange ChangeGems(long accountId, int delta)
        {
            return Invoke(Server?.ChangeGems, accountId, delta, "ChangeGems");
        }

        public static ResourceChange ChangeGold(long accountId, int delta)
        {
            return Invoke(Server?.ChangeGold, accountId, delta, "ChangeGold");
        }

        /// <summary>
        /// The class constraint lets failure be reported as null; exceptions are logged with the
        /// operation name and not rethrown.
        /// </summary>
        private static TResult Invoke<TArg, TResult>(Func<TArg, TResult> link, TArg arg, string name)
            where TResult : class
        {
            if (link == null) return null;
            try { return link(arg); }
            catch (Exception ex) { Log(name + " завершился ошибкой: " + ex.Message); return null; }
        }

        /// <summary>
        /// Same behaviour for two-argument delegates such as the resource changes, where the
        /// account id and delta are passed through unchanged.
        /// </summary>
        private static TResult Invoke<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> link,
                                                            TArg1 arg1, TArg2 arg2, string name)
            where TResult : class
        {
            if (link == null) return null;
            try { return link(arg1, arg2); }
            catch (Exception ex) { Log(name + " завершился ошибкой: " + ex.Message); return null; }
        }

        /// <summary>
        /// Every message goes to standard output with a fixed tag; BotData also logs through this.
        /// </summary>
        internal static void Log(string message)
        {
            Console.WriteLine("[Telrarix.Laser.Bot] " + message);
        }
    }
}
