/*
 * Supplies the gem-specific texts, button labels and balance call for the shared resource flow in
 * ResourceCommand by overriding its members. One shared instance is exposed, and the private
 * constructor prevents any other. Tag and Nick come from the base class and format the player in
 * every text. This class only reads PlayerInfo.Gems and the fields of a ResourceChange, and hands
 * the account and amount to Start.ChangeGems.
 */
namespace Telrarix.Laser.Bot.Bot.Commands
{
    public sealed class GemsCommand : ResourceCommand
    {
        /// <summary>
        /// This is the only instance: the private constructor keeps other code from creating
        /// another, so every caller shares this object.
        /// </summary>
        public static readonly GemsCommand Instance = new GemsCommand();

        private GemsCommand() { }

        protected override string Key => "gems";
        public override string MenuButtonText => "💎 Гемы";
        protected override string ActionsText => "Выберите действие с гемами:";
        protected override string GiveButtonText => "💎 Выдать гемы";
        protected override string TakeButtonText => "🪓 Забрать гемы";
        protected override string ViewButtonText => "🔮 Посмотреть количество гемов";

        /// <summary>
        /// Shows the balance read from PlayerInfo.Gems before the amount is entered. The take
        /// prompt below differs only in its last line.
        /// </summary>
        protected override string GiveAmountText(PlayerInfo player)
        {
            return $"✅ Тэг: {Tag(player)}\n" +
                   $"👤 Ник: {Nick(player)}\n" +
                   $"💎Текущий баланс гемов: {player.Gems}\n\n" +
                   $"Введите количество гемов, которое нужно выдать:";
        }

        protected override string TakeAmountText(PlayerInfo player)
        {
            return $"✅ Тэг: {Tag(player)}\n" +
                   $"👤 Ник: {Nick(player)}\n" +
                   $"💎Текущий баланс гемов: {player.Gems}\n\n" +
                   $"Введите количество гемов, которое нужно забрать:";
        }

        protected override string ViewText(PlayerInfo player)
        {
            return $"👤 Никнейм: {Nick(player)}\n" +
                   $"✏️ Тэг: {Tag(player)}\n" +
                   $"💎 Кол-во гемов: {player.Gems}";
        }

        protected override string GiveResultText(ResourceChange change)
        {
            return $"✅ Гемы начислены\n\n" +
                   $"✅ Тэг: {Tag(change.Player)}\n" +
                   $"👤 Ник: {Nick(change.Player)}\n" +
                   $"💰 Старый баланс гемов: {change.OldValue}\n" +
                   $"💎Текущий баланс гемов: {change.NewValue}";
        }

        /// <summary>
        /// Unlike the give result, this text reports change.Applied as the taken amount next to the
        /// old and new balances, and lists the nick before the tag.
        /// </summary>
        protected override string TakeResultText(ResourceChange change)
        {
            return $"👤 Никнейм: {Nick(change.Player)}\n" +
                   $"✏️ Тэг: {Tag(change.Player)}\n" +
                   $"💰 Старый баланс: {change.OldValue}\n" +
                   $"🪓 Забрано гемов: {change.Applied}\n\n" +
                   $"💎 Новый баланс гемов: {change.NewValue}";
        }

        /// <summary>
        /// Passes the account and delta unchanged to Start.ChangeGems and returns its
        /// ResourceChange as is.
        /// </summary>
        protected override ResourceChange Change(long accountId, int delta)
        {
            return Start.ChangeGems(accountId, delta);
        }
    }
}
