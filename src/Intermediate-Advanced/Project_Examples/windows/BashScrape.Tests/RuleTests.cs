/*
 * Checks that Scraper.containedString returns successive delimited substrings, and null once a
 * start or end marker is missing. Also checks that a DBQuote starts at rating 0, searches
 * case-insensitively, and gives false for null text.
 */
using BashScrape;
using Xunit;

namespace BashScrape.Tests
{
	public class RuleTests
	{
		[Fact]
		public void ContainedStringTakesSuccessiveMatchesAndNullWhenStartOrEndIsMissing()
		{
			Scraper sc = new Scraper("<b>1</b> <b>2</b> <b>3");
			Assert.Equal("1", sc.containedString("<b>", "</b>"));
			Assert.Equal("2", sc.containedString("<b>", "</b>"));
			// The third "<b>" has no closing "</b>", so null comes back.
			Assert.Null(sc.containedString("<b>", "</b>"));
			Assert.Null(sc.containedString("<i>", "</i>"));
		}

		[Fact]
		public void QuoteRatingDefaultsToZeroAndSearchIgnoresCase()
		{
			DBQuote q = new DBQuote("n/a", "Hello World");
			Assert.Equal(0, q.rating);
			Assert.True(q.searchMatch("hello WORLD"));
			Assert.False(q.searchMatch("bye"));
			Assert.False(new DBQuote("1", null).searchMatch("x"));
		}
	}
}
