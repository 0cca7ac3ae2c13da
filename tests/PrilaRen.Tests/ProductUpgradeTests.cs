using PrilaRen;
using Xunit;

namespace PrilaRen.Tests
{
    public class ProductUpgradeTests
    {
        /// <summary>
        /// MainWindow installs when nothing is installed or an upgrade is available, fails with
        /// "same version" when the versions are equal, and otherwise offers to uninstall.
        /// </summary>
        [Theory]
        [InlineData(null, "1.2.0.0", false, false)]
        [InlineData("1.1.9", "1.2.0.0", true, false)]
        [InlineData("1.2", "1.2.0.0", true, true)]
        [InlineData("1.10.0.0", "1.2.0.0", false, false)]
        public void VersionRulesChooseTheLayout(string installed, string offered, bool upgradeAvailable, bool sameVersion)
        {
            Assert.Equal(upgradeAvailable, ProductUpgrade.IsUpgradeAvailable(installed, offered));
            Assert.Equal(sameVersion, ProductUpgrade.IsSameVersion(installed, offered));
        }
    }
}
