/*
 * Unit tests for the project link entity, run on in-memory instances with no session: password
 * hashing, state and type conversion. The password test compares the long hash with a SHA-512 of
 * the UTF-8 password computed here. It checks the short code and the token string only by their
 * length and by how they change. The state test sets every prototype timestamp relative to one
 * captured now, so each case falls clearly before or after the others.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ValdeRo.Model.NH;
using Xunit;
using State = ValdeRo.Model.NH.ShortcutKey.ShortcutState;

namespace ValdeRoModelNH.Tests
{
    public class ShortcutKeyTests
    {
        [Fact]
        public void PasswordHashesMatchWhatClientsSendAndDependOnTheLink()
        {
            var key = new ShortcutKey { Password = "secret" };
            // x2 writes each byte as two lowercase hex digits, so the 64-byte digest gives a
            // 128-character string.
            var sha512 = string.Concat(SHA512.HashData(Encoding.UTF8.GetBytes("secret")).Select(b => b.ToString("x2")));
            Assert.Equal(sha512, key.GetHashedPassword());

            // The short code is salted with the link id: the same password gives another code on
            // another link, and no password gives no code.
            var other = new ShortcutKey { Password = "secret" };
            Assert.Equal(32, key.GetHashedPasswordShort().Length);
            Assert.NotEqual(key.GetHashedPasswordShort(), other.GetHashedPasswordShort());
            Assert.Equal(string.Empty, new ShortcutKey().GetHashedPasswordShort());
            // An Expo link reports its access code as enabled only once a password is set; with no
            // password it reports false.
            Assert.False(new ShortcutKey { Type = FileType.Expo }.AccessCodeEnabled());
            Assert.True(new ShortcutKey { Type = FileType.Expo, Password = "x" }.AccessCodeEnabled());

            // Changing the user access salt changes what viewer tokens are bound to.
            var before = key.GetPasswordStringForToken();
            // The token string is read before and after a new random salt. The password stays the
            // same, yet the string must differ.
            key.SetRandomUserAccessSalt();
            Assert.NotEqual(before, key.GetPasswordStringForToken());
        }

        [Fact]
        public void StateFollowsTheTargetPrototype()
        {
            var now = DateTime.UtcNow;
            // A key with no target prototype reads NotFound.
            Assert.Equal(State.NotFound, new ShortcutKey().GetState());
            // DeletedOn on the key itself wins over a prototype that generated successfully at the
            // same moment.
            Assert.Equal(State.Deleted, new ShortcutKey { DeletedOn = now, TargetPrototype = new Prototype { GenerationTimestamp = now } }.GetState());
            Assert.Equal(State.Deleted, StateOf(new Prototype { GenerationTimestamp = now, DeletionRequestTimestamp = now }));
            // A failure older than the last successful generation is ignored. The next line swaps
            // the two times, and the state becomes Error.
            Assert.Equal(State.Ready, StateOf(new Prototype { GenerationTimestamp = now, GenerationFailedTimestamp = now.AddMinutes(-1) }));
            Assert.Equal(State.Error, StateOf(new Prototype { GenerationTimestamp = now.AddMinutes(-1), GenerationFailedTimestamp = now }));
            // A regeneration started after the last success is waited for, until it runs past the
            // generation timeout.
            Assert.Equal(State.Waiting, StateOf(new Prototype { GenerationTimestamp = now.AddMinutes(-5), RegenStartTimestamp = now.AddMinutes(-1) }));
            // The regeneration here started four hours ago, past the timeout, so the state is
            // Error. The one-minute-old case above still reads Waiting.
            Assert.Equal(State.Error, StateOf(new Prototype { GenerationTimestamp = now.AddHours(-5), RegenStartTimestamp = now.AddHours(-4) }));
            // A prototype with no timestamps at all has never generated and reads Waiting.
            Assert.Equal(State.Waiting, StateOf(new Prototype()));
        }

        /// <summary>
        /// Wraps a prototype in an otherwise empty key, so the cases above differ only in their
        /// timestamps.
        /// </summary>
        private static State StateOf(Prototype prototype) => new ShortcutKey { TargetPrototype = prototype }.GetState();

        [Fact]
        public void OnlyRpKindsConvertIntoEachOther()
        {
            string error = null;
            // Converting a kind to itself, or between the two prototype kinds, returns true and
            // leaves error unset.
            Assert.True(new ShortcutKey { Type = FileType.Expo }.CanConvert(FileType.Expo, ref error));
            Assert.True(new ShortcutKey { Type = FileType.Prototype }.CanConvert(FileType.Prototype2, ref error));
            Assert.Null(error);
            // This refusal returns false but keeps error null. The TeamRp and TeamLib cases below
            // return false and also fill in a message.
            Assert.False(new ShortcutKey { Type = FileType.Prototype }.CanConvert(FileType.Expo, ref error));
            Assert.Null(error);
            Assert.False(new ShortcutKey { Type = FileType.TeamRp }.CanConvert(FileType.Prototype, ref error));
            Assert.NotNull(error);
            // error is reset so the last assertion sees only what that call wrote.
            error = null;
            Assert.False(new ShortcutKey { Type = FileType.Prototype }.CanConvert(FileType.TeamLib, ref error));
            Assert.NotNull(error);
        }
    }
}
