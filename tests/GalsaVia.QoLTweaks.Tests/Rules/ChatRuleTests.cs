/*
 * Checks the chat timestamp prefix: the hour and minute inside a size and a colour tag, followed
 * by a space.
 */
using System;
using GalsaVia.QoLTweaks.Core;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Rules
{
    public class ChatRuleTests
    {
        [Fact]
        public void TimestampPrefixClampsSizeAndFallsBackOnBadColour()
        {
            var at = new DateTime(2026, 1, 2, 14, 5, 0);
            // Size 5 is raised to 40%. A colour with a leading space is trimmed and upper-cased,
            // while #fff falls back to #F5EDE1.
            Assert.Equal("<size=70%><color=#FF8800>14:05</color></size> ", TimestampFormatter.BuildPrefix(at, true, 70, " #ff8800"));
            Assert.Equal("<size=40%><color=#F5EDE1>14:05</color></size> ", TimestampFormatter.BuildPrefix(at, true, 5, "#fff"));
        }
    }
}
