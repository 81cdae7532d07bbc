/*
 * Supplies the coin-specific texts, button labels and balance call for the shared resource flow in
 * ResourceCommand by overriding its members. One shared instance is exposed, and the private
 * constructor prevents any other. Tag and Nick come from the base class and format the player in
 * every text. This class only reads PlayerInfo.Gold and the fields of a ResourceChange, and hands
 * the account and amount to Start.ChangeGold.
 */
namespace Telrarix.Laser.Bot.Bot.Commands
{
    public sealed class GoldCommand : ResourceCommand
    {
        /// <summary>
        /// This is the only instance: the private constructor keeps other code from creating
        /// another, so every caller shares this object.
        /// </summary>
        public static readonly GoldCommand Instance = new GoldCommand();

        private GoldCommand() { }

        protected override string Key => "gold";
        public override string MenuButtonText => "🧸 Монеты";
        protected override string ActionsText => "Выберите действие с монетами:";
        protected override string GiveButtonText => "🧸 Выдать монеты";
        protected override string TakeButtonText => "🪓 Забрать монеты";
        protected override string ViewButtonText => "🔮 Посмотреть количество монет";

        /// <summary>
        /// Shows the balance read from PlayerInfo.Gold before the amount is entered. The take
        /// prompt below differs only in its last line.
        /// </summary>
        protected override string GiveAmountText(PlayerInfo player)
        {
            return $"✅ Тэг: {Tag(player)}\n" +
                   $"👤 Ник: {Nick(player)}\n" +
                   $"🧸 Текущий баланс монет: {player.Gold}\n\n" +
                   $"Введите количество монет, которое нужно выдать:";
        }

        protected override string TakeAmountText(PlayerInfo player)
        {
            return $"✅ Тэг: {Tag(player)}\n" +
                   $"👤 Ник: {Nick(player)}\n" +
                   $"🧸 Текущий баланс монет: {player.Gold}\n\n" +
                   $"Введите количество монет, которое нужно забрать:";
        }

        protected override string ViewText(PlayerInfo player)
        {
            return $"👤 Никнейм: {Nick(player)}\n" +
                   $"✏️ Тэг: {Tag(player)}\n" +
                   $"🧸 Кол-во монет: {player.Gold}";
        }

        protected override string GiveResultText(ResourceChange change)
        {
            return $"✅ Монеты начислены\n\n" +
                   $"✅ Тэг: {Tag(change.Player)}\n" +
                   $"👤 Ник: {Nick(change.Player)}\n" +
                   $"💰 Старый баланс монет: {change.OldValue}\n" +
                   $"🧸 Текущий баланс монет: {change.NewValue}";
        }

        /// <summary>
        /// Unlike the give result, this text reports change.Applied as the taken coins next to the
        /// old and new balances, and lists the nick before the tag.
        /// </summary>
        protected override string TakeResultText(ResourceChange change)
        {
            return $"👤 Никнейм: {Nick(change.Player)}\n" +
                   $"✏️ Тэг: {Tag(change.Player)}\n" +
                   $"💰 Старый баланс: {change.OldValue}\n" +
                   $"🪓 Забрано монет: {change.Applied}\n\n" +
                   $"🧸 Новый баланс монет: {change.NewValue}";
        }

        /// <summary>
        /// Passes the account and delta unchanged to Start.ChangeGold and returns its
        /// ResourceChange as is.
        /// </summary>
        protected override ResourceChange Change(long accountId, int delta)
        {
            return Start.ChangeGold(accountId, delta);
        }
    }
}
