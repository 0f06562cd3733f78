using Xunit;

// Placeholder: proves the runner works; the real tests replace it.
public class SmokeTests
{
    [Fact]
    public void RunnerWorks() => Assert.Equal(2, 1 + 1);
}
