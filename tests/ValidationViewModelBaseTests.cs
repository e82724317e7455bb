/*
 * Tests for rule-based validation on view models, using a small Range model with two integer
 * properties and three rules. Each rule names the property whose errors it fills and can list
 * further properties whose changes make it run again. The tests check when errors appear and
 * clear, the order of messages, the order of ErrorsChanged events, and whether a rule is checked
 * when it is added.
 */
using System.Collections.Generic;
using Maps.Plugins.ViewModels.Validation.Base;
using Xunit;

namespace Maps.Plugins.ViewModels.Tests
{
    public class ValidationViewModelBaseTests
    {
        private class Range : ValidationViewModelBase
        {
            public Range(bool validateOnAdd)
            {
                // Listing High here means changing High also re-checks this Low rule: with Low =
                // -1 and High = -2, -1 <= -2 fails even though Low itself did not change.
                Rules.Add(nameof(Low), new[] { nameof(High) }, () => "Low must not pass High", () => Low <= High);
                Rules.Add(nameof(Low), () => "Low must not be negative", () => Low >= 0);
                // With validateOnAdd true this runs at once against the default High of 0, and 0 >
                // 0 fails, so the model starts with an error on High.
                Rules.Add(nameof(High), () => "High must be positive", () => High > 0, validateOnAdd);
            }

            public int Low
            {
                get => (int)Get<int>();
                set => Set(value);
            }

            public int High
            {
                get => (int)Get<int>();
                set => Set(value);
            }
        }

        [Fact]
        public void RulesAreCheckedWhenTheirPropertyOrADependencyChanges()
        {
            var range = new Range(false);
            var changed = new List<string>();
            range.ErrorsChanged += (sender, e) => changed.Add(e.PropertyName);

            Assert.False(range.HasErrors);

            range.Low = -1;
            Assert.Equal(new[] { "Low must not be negative" }, range.GetErrors(nameof(Range.Low)));

            range.Low = -1;
            range.High = -2;
            // Messages for one property come back in the order their rules were added, so the
            // dependency rule's message comes first.
            Assert.Equal(new[] { "Low must not pass High", "Low must not be negative" }, range.GetErrors(nameof(Range.Low)));
            Assert.Equal(new[] { "High must be positive" }, range.GetAllErrors()[nameof(Range.High)]);

            range.Low = 1;
            range.High = 2;
            Assert.False(range.HasErrors);
            Assert.Empty(range.GetAllErrors());
            // Pins the exact sequence of ErrorsChanged property names raised across all the
            // assignments above.
            Assert.Equal(new[] { "Low", "Low", "High", "Low", "Low", "High" }, changed);
        }

        [Fact]
        public void ARuleIsCheckedWhenAddedUnlessToldNotTo()
        {
            Assert.True(new Range(true).HasAnyErrors(nameof(Range.High)));
            Assert.False(new Range(false).HasAnyErrors(nameof(Range.High)));
        }
    }
}
