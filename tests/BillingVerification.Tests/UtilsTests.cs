using System;
using System.Text;
using GALMEZA;
using UnityEngine;
using Xunit;

namespace BillingVerification.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void BracketsAreRemovedFromTextAndNames()
        {
            GameObject coin = new GameObject("Coin (Clone)");
            Utils.RemoveBracketsFromName(coin);

            Assert.Equal("Coin", coin.name);
            // The trailing space after the bracket is trimmed too.
            Assert.Equal("Gold Coin", Utils.RemoveBracketsInText("Gold Coin (Clone) "));
        }

        [Fact]
        public void TruncateDropsTheRemainderBelowTheGivenTicks()
        {
            // 2999 ms truncated to whole seconds gives 2 s: the remainder is dropped, not rounded
            // up.
            Assert.Equal(TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(2999).Truncate(TimeSpan.TicksPerSecond));
        }

        [Fact]
        public void EncryptedCommandIsOneBase64LineThatDecryptsBack()
        {
            byte[] command = { 2, 0, 0, 0, 0, 0, 0, 0, 42 };
            string line = Encoding.UTF8.GetString(Utils.EncryptCommand(command));

            Assert.EndsWith("\n", line);
            Assert.DoesNotContain("\n", line.TrimEnd('\n'));
            // The base64 payload must differ from the plain command bytes.
            Assert.NotEqual(command, Convert.FromBase64String(line));
            // Decryption takes the line without its trailing newline.
            Assert.Equal(command, Utils.DecryptCommandBytes(Encoding.UTF8.GetBytes(line.TrimEnd('\n'))));
        }
    }
}
