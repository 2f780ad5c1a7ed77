/*
 * Checks that the Conditions guards throw the matching argument exception for a null reference, an
 * empty string, an undefined enum value and a false condition, and return a defined enum value
 * unchanged.
 */
using System;
using Connect2.Foundation.Util;
using Xunit;

namespace Connect2.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void ConditionsRejectNullEmptyAndUndefinedEnum()
        {
            Assert.Throws<ArgumentNullException>(() => Conditions.CheckNotNull<byte[]>(null));
            Assert.Throws<ArgumentException>(() => Conditions.CheckString(string.Empty));
            Assert.Throws<ArgumentOutOfRangeException>(() => Conditions.CheckEnum((DayOfWeek)7));
            Assert.Throws<ArgumentException>(() => Conditions.CheckArgument(false));
            Assert.Equal(DayOfWeek.Friday, Conditions.CheckEnum(DayOfWeek.Friday));
        }
    }
}
