/*
 * Tests ZalsalinWellFormedChecker through ICheckWellFormed. An empty string means the fragment
 * passed, and any problem returns a message. The second argument names tags to ignore, so an
 * unclosed tag such as br can pass.
 */
using RalvaRio;
using Xunit;

namespace Parts.Tests
{
    public class RalvaRioTests
    {
        private readonly ICheckWellFormed checker = new ZalsalinWellFormedChecker();

        [Fact]
        public void WellFormedContentPasses()
        {
            Assert.Equal("", checker.WellFormedCheck("<p>Fish &amp; <b>Chips</b></p>", ""));
        }

        [Fact]
        public void BareAmpersandIsReportedAtItsOwnPosition()
        {
            // Position 5 is the zero-based index of '&' in "Fish & Chips;".
            Assert.Equal("Xml contains an & character that is not part of a valid entity at position 5",
                checker.WellFormedCheck("Fish & Chips;", ""));
        }

        [Fact]
        public void BadContentAndIgnoredTags()
        {
            Assert.StartsWith("Xml contains bad content. ", checker.WellFormedCheck("<p>open", ""));
            // Listing br as ignored lets the unclosed br pass. Listing hr instead does not.
            Assert.Equal("", checker.WellFormedCheck("a<br>b", "br"));
            Assert.StartsWith("Xml contains bad content. ", checker.WellFormedCheck("a<br>b", "hr"));
        }
    }
}
