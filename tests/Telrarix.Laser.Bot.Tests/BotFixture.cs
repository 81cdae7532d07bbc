using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Npgsql;
using TelegramBotApi;
using Telrarix.Laser.Bot.Bot;
using Telrarix.Laser.Bot.DataBase;
using Telrarix.Laser.Server;
using Xunit;

namespace Telrarix.Laser.Bot.Tests
{
    // Бот, запущенный как его запускает сервер: Start.Run(link) с ServerLink стенда сервера и стендом Bot API на свободном порту.
    public sealed class BotFixture : IDisposable
    {
        /// <summary>
        /// Admin is the only id Restart writes into telegram_admins; User is not listed there, so
        /// the tests use it as the non-admin.
        /// </summary>
        public const long Admin = 100;
        public const long User = 200;
        /// <summary>
        /// How long Act and the tests wait for the bot to finish handling one update.
        /// </summary>
        public static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);

        public readonly BotApiServer Api;
        /// <summary>
        /// Loaded from the test build folder. Tests read balances through this same link, and the
        /// bot changes the same in-memory players through it, so the numbers the tests see match
        /// the bot's.
        /// </summary>
        public readonly ServerLink Link = GameServer.LoadLink(AppContext.BaseDirectory);
        public readonly string StartLog;
        /// <summary>
        /// Kept so that every Restart writes the same bot_api_url.
        /// </summary>
        private readonly int _port;

        public BotFixture()
        {
            // Binding port 0 lets the OS pick a free port. The probe is stopped right away so
            // BotApiServer can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Api = new BotApiServer(_port);
            Api.Start();
            // The console output of the first start, checked by StartTests.
            StartLog = Restart(Link);
        }

        public void Dispose()
        {
            // The bot is stopped before the API server it talks to is disposed.
            TelegramBot.Stop();
            Api.Dispose();
        }

        // Пишет config.json бота в папку сборки тестов (он находится первым) и вызывает Start.Run; возвращает лог запуска.
        public string Restart(ServerLink link, string token = "123456:TEST-TOKEN")
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Telrarix.Laser.Bot");
            Directory.CreateDirectory(dir);
            // All mysql_* fields are "default". StartTests shows these are filled in from the
            // server's database credentials. table_prefix test_ matches the table names
            // LastAdminLog and StartTests query.
            File.WriteAllText(Path.Combine(dir, "config.json"),
                "{\"bot_token\": \"" + token + "\", \"telegram_admins\": [" + Admin + "], \"bot_api_url\": \"http://127.0.0.1:" + _port + "\", " +
                "\"mysql_host\": \"default\", \"mysql_port\": \"default\", \"mysql_user\": \"default\", \"mysql_password\": \"default\", " +
                "\"mysql_name\": \"default\", \"table_prefix\": \"test_\"}");

            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured only while Start.Run runs. The finally block restores the
            // real console even if Run throws, so later output is not lost in the StringWriter.
            Console.SetOut(log);
            try { Start.Run(link); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        // Каждое действие пользователя — текст или "press DATA"; ждёт ответа бота. Возвращает новое сообщение бота в чате.
        public BotMessage Act(long userId, params string[] acts)
        {
            foreach (string act in acts)
            {
                if (act.StartsWith("press "))
                    Assert.True(Api.Press(userId, act.Substring(6)));
                else
                    Api.SendText(userId, act);
                Assert.True(Api.WaitUntilHandled(Limit), "бот не ответил на " + act);
            }
            // Gives null if the bot has never written to this user.
            return Api.Messages(userId).LastOrDefault();
        }

        public string LastAdminLog()
        {
            using NpgsqlConnection connection = BotData.OpenConnection();
            using NpgsqlCommand command = new NpgsqlCommand("SELECT action || ' ' || coalesce(details, '') FROM test_admin_log ORDER BY id DESC LIMIT 1", connection);
            // coalesce turns missing details into an empty string, so an action without details
            // reads as "action " with a trailing space.
            return (string)command.ExecuteScalar();
        }
    }

    /// <summary>
    /// Every class marked [Collection("bot")] shares one BotFixture, and xUnit does not run tests
    /// of the same collection in parallel. This matters because all of them drive one bot and one
    /// chat state.
    /// </summary>
    [CollectionDefinition("bot")]
    public class BotCollection : ICollectionFixture<BotFixture>
    {
    }
}
