/*
 * Checks the bot's key-value settings store: a key is written, overwritten and read back, and a
 * key that was never set gives the fallback passed in.
 */
using Telrarix.Laser.Bot.DataBase;
using Telrarix.Laser.Bot.Settings;
using Xunit;

namespace Telrarix.Laser.Bot.Tests
{
    // Хранилище настроек бота (<prefix>kv_store).
    [Collection("bot")]
    public class BotDataTests
    {
        [Fact]
        public void SettingIsWrittenOverwrittenAndMissingKeyGivesDefault()
        {
            // Init uses the prefix test_, the same table_prefix that BotFixture writes into the
            // bot's config, so this test and the running bot share the same test_ tables.
            BotData.Init(new Configuration.ResolvedMySql
            {
                Host = "localhost", Port = 5432, User = "laser", Password = "laser", Database = "laser"
            }, "test_");

            BotData.SetSetting("greeting", "привет");
            Assert.Equal("привет", BotData.GetSetting("greeting"));
            BotData.SetSetting("greeting", "пока");
            Assert.Equal("пока", BotData.GetSetting("greeting", "нет"));
            // no_such_key is never set, so the second argument "нет" is what comes back.
            Assert.Equal("нет", BotData.GetSetting("no_such_key", "нет"));
        }
    }
}
