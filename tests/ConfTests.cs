using NUnit.Framework;

namespace PCSetup.Tests
{
    [TestFixture]
    public class ConfTests
    {
        [Test]
        public void FixValueIsTheAndOfAllItemTags()
        {
            Feature feature = new Feature();
            foreach (string tag in new[] { "01", "02", "03" })
                feature.Items.Add(new Item { Tag = tag });
            // 01 & 02 is already 0: the 03 after it leaves it 0
            Assert.AreEqual(0, feature.GetFixValue());
        }
    }
}
