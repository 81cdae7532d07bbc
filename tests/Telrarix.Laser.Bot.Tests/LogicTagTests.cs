/*
 * Checks that a tag and an account id convert both ways, and that Check tells a valid tag, a tag
 * with the letter O and an otherwise bad tag apart.
 */
using Telrarix.Laser.Bot.Utils;
using Xunit;

namespace Telrarix.Laser.Bot.Tests
{
    // Перевод тэгов игрока в accountId и обратно, проверка введённого тэга.
    public class LogicTagTests
    {
        [Fact]
        public void TagAndAccountIdConvertBothWays()
        {
            Assert.Equal(1L, LogicTag.ToId("2PP"));
            Assert.Equal("2PP", LogicTag.ToTag(1));
        }

        [Fact]
        public void CheckTellsValidTagLetterOAndBadTagApart()
        {
            // Surrounding spaces, the leading '#' and lowercase letters are all accepted; this
            // input gives account 1.
            TagCheck valid = LogicTag.Check(" #2pp ");
            Assert.True(valid.IsValid);
            Assert.Equal(1L, valid.AccountId);
            Assert.Null(valid.ErrorMessage);

            // The letter O gets its own message, separate from the general invalid-tag message.
            Assert.Equal(LogicTag.LetterOMessage, LogicTag.Check("#2PO").ErrorMessage);
            Assert.Equal(LogicTag.InvalidTagMessage, LogicTag.Check("#2PX").ErrorMessage);
            // A lone '#' with nothing after it is Invalid.
            Assert.Equal(TagStatus.Invalid, LogicTag.Check("#").Status);
        }
    }
}
