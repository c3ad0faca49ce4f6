/*
 * Checks that Licence.SetLicence refuses the key string used here by throwing an exception of some
 * kind.
 */
using System;
using Xunit;

namespace TalleZo.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void TheKeyProgramMainPassesIsRefused()
        {
            Assert.ThrowsAny<Exception>(() => Licence.SetLicence("LICENCE-KEY-PLACEHOLDER"));
        }
    }
}
