/*
 * Tests for the base view model, whose Get and Set keep property values without backing fields.
 * Reading a property before any Set gives its type's default value. Setting a value raises
 * PropertyChanged only when the value differs from the stored one. ParseCommandParameter turns a
 * "x;y" string into a PointD, or PointD.NULL when a part is missing, and its result must not
 * depend on the thread culture.
 */
using System.Globalization;
using System.Threading;
using Maps.Plugins.ViewModels;
using Rendario.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.Plugins.ViewModels.Tests
{
    public class ViewModelBaseTests
    {
        private class Sample : ViewModelBase
        {
            public int Count
            {
                get => (int)Get<int>();
                set => Set(value);
            }

            public string Name
            {
                get => (string)Get<string>();
                set => Set(value);
            }

            public PointD Parse(string parameter) => ParseCommandParameter(parameter);
        }

        [Fact]
        public void SetStoresAndNotifiesOnlyWhenTheValueChanges()
        {
            var sample = new Sample();
            int notifications = 0;
            sample.PropertyChanged += (sender, e) => notifications++;

            Assert.Equal(0, sample.Count);
            Assert.Null(sample.Name);

            sample.Count = 3;
            sample.Count = 3;
            sample.Name = "tile";

            Assert.Equal(3, sample.Count);
            Assert.Equal("tile", sample.Name);
            // Two, not three: the second assignment of 3 matches the stored value and raises
            // nothing.
            Assert.Equal(2, notifications);
        }

        [Fact]
        public void ParseCommandParameterGivesThePointOrNull()
        {
            var sample = new Sample();

            Assert.Equal(new PointD(1.5, -2), sample.Parse("1.5;-2"));
            Assert.Equal(PointD.NULL, sample.Parse(";2"));

            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so "1.5" would not be read as
            // one and a half if parsing followed the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(new PointD(1.5, -2), sample.Parse("1.5;-2"));
            }
            finally
            {
                // Restores the culture even if the assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
