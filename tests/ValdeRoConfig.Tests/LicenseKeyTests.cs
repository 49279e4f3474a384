using System;
using System.Linq;
using ValdeRo.Config.Utils;
using Xunit;

namespace ValdeRoConfig.Tests
{
    public class LicenseKeyTests
    {
        [Fact]
        public void KeyWithoutValidSignatureIsRefused()
        {
            // Well-formed layout (symmetric key, signature, IV, data) but signed by no one.
            var random = new Random(7);
            var bytes = new byte[32 + 128 + 16 + 64];
            random.NextBytes(bytes);
            Assert.Null(LicenseKeyUtil.GetKey(Convert.ToBase64String(bytes)));

            // All zero bytes, the shape a blank key would have.
            Assert.Null(LicenseKeyUtil.GetKey(Convert.ToBase64String(new byte[bytes.Length])));
            Assert.Null(LicenseKeyUtil.GetKey(""));
        }
    }
}
