using Telranex.Core.Recording;
using Xunit;

namespace Telranex.Tests;

public class RecordingDisplayTests
{
    [Fact]
    public void Clock() => Assert.Equal("1:05", RecordingDisplay.Clock(TimeSpan.FromSeconds(65)));
}
