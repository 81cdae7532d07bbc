/*
 * Checks the chat as Telegram users see it: the /start menu for admin and non-admin, the admin
 * panel and its log entry, server statistics with refresh, the resources menu, and refusal of
 * admin buttons to a non-admin. Most tests begin with /start, so they do not depend on where an
 * earlier test left the shared bot.
 */
using System.Linq;
using TelegramBotApi;
using Xunit;

namespace Telrarix.Laser.Bot.Tests
{
    // /start, панель админа, статистика, меню ресурсов и отказ не-админу — как их видит пользователь Telegram.
    [Collection("bot")]
    public class ChatTests
    {
        private readonly BotFixture _bot;

        public ChatTests(BotFixture bot)
        {
            _bot = bot;
        }

        [Fact]
        public void StartShowsAdminButtonOnlyToAdmins()
        {
            BotMessage admin = _bot.Act(BotFixture.Admin, "/start");
            Assert.Equal("Выбери действие:", admin.Text);
            // Buttons are compared as ordered (text, data) pairs. The admin gets exactly one.
            Assert.Equal(new[] { ("⚙ Панель Админа", "admin_panel") }, admin.Buttons.ToArray());

            BotMessage user = _bot.Act(BotFixture.User, "/start");
            Assert.Equal("Выбери действие:", user.Text);
            Assert.Empty(user.Buttons);
        }

        [Fact]
        public void AdminPanelOpensAndIsLogged()
        {
            BotMessage panel = _bot.Act(BotFixture.Admin, "/start", "press admin_panel");
            Assert.Equal("⚙ Панель администратора\nВыбери действие:", panel.Text);
            Assert.Equal(new[] { "server_stats", "res_menu", "back_main" }, panel.Buttons.Select(b => b.Data));
            // The trailing space comes from LastAdminLog's coalesce, because opening the panel
            // logs no details.
            Assert.Equal("open_admin_panel ", _bot.LastAdminLog());
        }

        [Fact]
        public void StatisticsShowHostOnlineCountAndRefresh()
        {
            BotMessage stats = _bot.Act(BotFixture.Admin, "/start", "press admin_panel", "press server_stats");
            Assert.StartsWith("📝 Статистика сервера", stats.Text);
            // The expected count is read from the same ServerLink the bot uses, so it equals the
            // number of online players the link reports.
            Assert.Contains("Онлайн: " + _bot.Link.GetOnlineCount() + "\n", stats.Text);
            // Uptime must be a number followed by one of these unit words. The pattern also
            // accepts longer word forms, since it only checks their start.
            Assert.Matches(@"Аптайм: \d+ (секунд|минут|час|д)", stats.Text);
            Assert.Equal("view_server_stats ", _bot.LastAdminLog());

            _bot.Act(BotFixture.Admin, "press stats_refresh");
            // Refresh is answered with a callback answer, so the text is read from LastAnswer and
            // not from a new message.
            Assert.Equal("Обновлено", _bot.Api.LastAnswer.Text);
        }

        [Fact]
        public void ResourcesMenuListsEachResourceAndBack()
        {
            BotMessage menu = _bot.Act(BotFixture.Admin, "/start", "press admin_panel", "press res_menu");
            Assert.Equal("💰 Ресурсы\nВыберите ресурс:", menu.Text);
            Assert.Equal(new[] { "res_gems", "res_gold", "back_admin" }, menu.Buttons.Select(b => b.Data));

            // back_admin returns to the admin panel.
            Assert.StartsWith("⚙ Панель администратора", _bot.Act(BotFixture.Admin, "press back_admin").Text);
        }

        [Fact]
        public void NonAdminPressingAdminButtonsIsDenied()
        {
            // The log is read before the presses, so the final check can show that the denied
            // presses added no entry.
            string logBefore = _bot.LastAdminLog();
            BotMessage menu = _bot.Act(BotFixture.User, "/start");

            // These three buttons reach the panel, the statistics and a resource give. Each must
            // be refused with an alert.
            foreach (string data in new[] { "admin_panel", "server_stats", "res_gems_give" })
            {
                _bot.Act(BotFixture.User, "press " + data);
                Assert.Equal("Нет доступа.", _bot.Api.LastAnswer.Text);
                Assert.True(_bot.Api.LastAnswer.ShowAlert);
            }

            Assert.Equal("Выбери действие:", menu.Text);
            // The log is unchanged, so the refused presses logged nothing.
            Assert.Equal(logBefore, _bot.LastAdminLog());
        }
    }
}
