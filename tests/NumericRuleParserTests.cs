/*
 * Checks that CasualPractice.Parse accepts only plain digits within the rule's range, 1 to 600
 * here. Signs, spaces, separators and out-of-range numbers are all rejected with the same message.
 */
namespace BellaRo.Tests;

public class NumericRuleParserTests
{
    [Fact]
    public void Parse_TakesOnlyDigitsInRange()
    {
        var rule = CasualPractice.Rules[3];
        Assert.Equal(600, CasualPractice.Parse("600", rule));
        foreach (var text in new[] { "601", "0", "+5", " 5", "1,0" })
            Assert.Equal("Enter a whole number from 1 to 600.", Assert.Throws<ArgumentException>(() => CasualPractice.Parse(text, rule)).Message);
    }
}
