/*
 * Runs the give, take and view dialogs for gems and gold through the admin's chat. It checks the
 * bot's replies, the balances read back through the fixture's ServerLink, and the last admin log
 * row. Balances are read before each test and not hard-coded, because the players are shared in
 * memory and earlier tests change them. For example, both GivingGems and AmountStep change account
 * 1.
 */
using TelegramBotApi;
using Telrarix.Laser.Bot.Utils;
using Xunit;

namespace Telrarix.Laser.Bot.Tests
{
    // Выдача, изъятие и просмотр ресурсов через диалог бота; ошибки ввода и навигация диалога.
    [Collection("bot")]
    public class ResourceTests
    {
        /// <summary>
        /// Account ids of players in players.json. Account 1 is tag #2PP, as LogicTagTests also
        /// checks.
        /// </summary>
        private const long Laser = 1;     // #2PP, 150 гемов
        private const long Telrarix = 2;  // #8GG, 120 монет
        private const long Nika = 3;      // #9UU, 300 монет

        private readonly BotFixture _bot;

        public ResourceTests(BotFixture bot)
        {
            _bot = bot;
        }

        private BotMessage Open(string action)
        {
            // The action has the form res_<resource>_<verb>. For example, "res_gold_take" gives
            // "gold", so the admin presses res_gold and then res_gold_take, starting from a fresh
            // /start.
            string resource = action.Split('_')[1];
            return _bot.Act(BotFixture.Admin, "/start", "press admin_panel", "press res_menu", "press res_" + resource, "press " + action);
        }

        [Fact]
        public void GivingGemsAddsToHostBalanceAndIsLogged()
        {
            int before = _bot.Link.GetPlayer(Laser).Gems;
            Assert.Equal(LogicTag.EnterTagMessage, Open("res_gems_give").Text);
            // A valid tag moves the dialog on, and the reply already shows the player's current
            // balance.
            Assert.Contains("💎Текущий баланс гемов: " + before, _bot.Act(BotFixture.Admin, "#2pp").Text);

            BotMessage result = _bot.Act(BotFixture.Admin, "50");
            Assert.Equal(before + 50, _bot.Link.GetPlayer(Laser).Gems);
            Assert.StartsWith("✅ Гемы начислены", result.Text);
            Assert.Contains("💎Текущий баланс гемов: " + (before + 50), result.Text);
            // The log row holds the tag in upper case even though "#2pp" was typed, followed by
            // old->new balance.
            Assert.Equal($"gems_give #2PP {before}->{before + 50}", _bot.LastAdminLog());
        }

        [Fact]
        public void TakingMoreGoldThanThePlayerHasTakesWhatThereIs()
        {
            int before = _bot.Link.GetPlayer(Telrarix).Gold;
            Open("res_gold_take");
            // The amount asked for is 380 more than the player has. The link clamps balances at 0,
            // so the new balance is 0 and the amount removed equals the old balance. For example,
            // with 120 gold and 500 asked, 120 is removed.
            BotMessage result = _bot.Act(BotFixture.Admin, "#8GG", (before + 380).ToString());

            Assert.Equal(0, _bot.Link.GetPlayer(Telrarix).Gold);
            Assert.Contains("🪓 Забрано монет: " + before, result.Text);
            Assert.Contains("🧸 Новый баланс монет: 0", result.Text);
            Assert.Equal($"gold_take #8GG {before}->0", _bot.LastAdminLog());
        }

        [Fact]
        public void ViewingShowsTheBalance()
        {
            Open("res_gold_view");
            BotMessage result = _bot.Act(BotFixture.Admin, "#9UU");
            Assert.Equal("👤 Никнейм: Ника\n✏️ Тэг: #9UU\n🧸 Кол-во монет: " + _bot.Link.GetPlayer(Nika).Gold, result.Text);
            // Viewing logs only the tag, with no balance change.
            Assert.Equal("gold_view #9UU", _bot.LastAdminLog());
        }

        [Fact]
        public void TagStepAnswersEachMistakeKeepsTheDialogAndCancels()
        {
            Open("res_gems_take");
            // Each wrong tag gets its own answer and the dialog stays at the tag step.
            Assert.Equal(LogicTag.LetterOMessage, _bot.Act(BotFixture.Admin, "#2PO").Text);
            // #22RL gets past the format check but matches no player.
            Assert.Equal(LogicTag.PlayerNotFoundMessage, _bot.Act(BotFixture.Admin, "#22RL").Text);
            // A tag that is found moves the dialog on to the amount step.
            Assert.Contains("Введите количество гемов, которое нужно забрать:", _bot.Act(BotFixture.Admin, "#2PP").Text);

            Assert.Equal("Выберите действие с гемами:", _bot.Act(BotFixture.Admin, "press res_gems_cancel").Text);
            // Cancel is answered both with a callback answer and with the gems action menu.
            Assert.Equal("Отменено", _bot.Api.LastAnswer.Text);
            // After cancelling, a typed tag is no longer taken as dialog input; the bot shows the
            // gems action menu again.
            Assert.Equal("Выберите действие с гемами:", _bot.Act(BotFixture.Admin, "#2PP").Text);
        }

        [Fact]
        public void AmountStepGoesBackToTagAnswersEachMistakeAndKeepsTheDialog()
        {
            int before = _bot.Link.GetPlayer(Laser).Gold;
            Open("res_gold_give");
            // backtag goes from the amount step back to the tag prompt, and the tag is entered
            // again on the next line.
            Assert.Equal(LogicTag.EnterTagMessage, _bot.Act(BotFixture.Admin, "#2PP", "press res_gold_backtag").Text);
            _bot.Act(BotFixture.Admin, "#2PP");

            Assert.Equal("❌ Количество должно быть числом, введите еще раз:", _bot.Act(BotFixture.Admin, "много").Text);
            Assert.Equal("❌ Минимальное количество должно быть от 1, введите еще раз:", _bot.Act(BotFixture.Admin, "0").Text);
            // 3000000000 is above int.MaxValue (2147483647), so it is refused like the non-number
            // and the zero, and the dialog stays at the amount step.
            Assert.Equal("❌ Слишком большое количество, введите еще раз:", _bot.Act(BotFixture.Admin, "3000000000").Text);

            _bot.Act(BotFixture.Admin, "7");
            // Only the final 7 reaches the balance, so none of the refused inputs changed it.
            Assert.Equal(before + 7, _bot.Link.GetPlayer(Laser).Gold);
        }
    }
}
