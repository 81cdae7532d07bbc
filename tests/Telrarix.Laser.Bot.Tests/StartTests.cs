/*
 * Checks the bot started by the fixture and the ways Start.Run refuses to start. A placeholder
 * token is refused. "default" database credentials are resolved from the server link, or, without
 * a link, from a server config.json found above the build folder. If neither exists, the bot does
 * not start. At the end the bot is always restarted with the link, because the rest of the
 * collection needs it running.
 */
using System;
using System.IO;
using Npgsql;
using Telrarix.Laser.Bot.Bot;
using Telrarix.Laser.Bot.DataBase;
using Xunit;

namespace Telrarix.Laser.Bot.Tests
{
    // Запуск бота через Start.Run и его отказы.
    [Collection("bot")]
    public class StartTests
    {
        private readonly BotFixture _bot;

        public StartTests(BotFixture bot)
        {
            _bot = bot;
        }

        [Fact]
        public void BotStartsPollsAndCreatesItsTables()
        {
            Assert.Contains("бот запущен.", _bot.StartLog);

            _bot.Api.SendText(300, "ping");
            Assert.True(_bot.Api.WaitUntilHandled(BotFixture.Limit));

            using NpgsqlConnection connection = BotData.OpenConnection();
            using NpgsqlCommand command = new NpgsqlCommand("SELECT to_regclass('test_kv_store') IS NOT NULL AND to_regclass('test_admin_log') IS NOT NULL", connection);
            // to_regclass gives NULL for a missing table, so this is true only if both tables
            // exist.
            Assert.True((bool)command.ExecuteScalar());
        }

        [Fact]
        public void StartRefusesPlaceholderTokenAndResolvesDefaultCredentials()
        {
            // The folder Telrarix.Laser.Server next to the test build folder, one level up.
            string serverConfig = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Telrarix.Laser.Server", "config.json"));
            Directory.CreateDirectory(Path.GetDirectoryName(serverConfig));
            // The running bot is stopped first, so each Restart below starts from a stopped bot.
            TelegramBot.Stop();
            try
            {
                Assert.Contains("bot_token не задан", _bot.Restart(_bot.Link, "PUT_YOUR_TELEGRAM_BOT_TOKEN_HERE"));

                // Без сервера и без его config.json "default" не во что превратить.
                string log = _bot.Restart(null);
                Assert.Contains("'database_username' указан как \"default\"", log);
                Assert.DoesNotContain("бот запущен.", log);

                // Без сервера, но с Telrarix.Laser.Server/config.json выше сборки — данные БД берутся из него.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "config.json"), serverConfig, true);
                Assert.Contains("бот запущен.", _bot.Restart(null));
                // Stopped again before the finally block restarts the bot with the link.
                TelegramBot.Stop();
            }
            finally
            {
                // The copy is removed and the bot restarted with the link even if an assertion
                // above failed, so later tests find the bot in its usual state.
                File.Delete(serverConfig);
                Assert.Contains("бот запущен.", _bot.Restart(_bot.Link));
            }
        }
    }
}
