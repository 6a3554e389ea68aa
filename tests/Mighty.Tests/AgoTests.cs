/*
 * Checks that Ago turns a Unix time in seconds into a Spanish caption of its age, building each
 * time from the current clock minus a fixed age.
 */
using Xunit;

namespace Mighty.Tests;

public class AgoTests
{
    [Theory]
    [InlineData(-600, "ahora mismo")]
    [InlineData(90, "hace 1 minuto")]
    [InlineData(15 * 60, "hace 15 minutos")]
    [InlineData(90 * 60, "hace 1 hora")]
    [InlineData(130 * 60, "hace 2 horas")]
    [InlineData(30 * 3600, "ayer")]
    [InlineData(4 * 86400 + 60, "hace 4 días")]
    public void CaptionsFollowTheAge(long secondsAgo, string caption)
    {
        // Ages round down: 90 seconds is one minute and 90 minutes one hour, while a negative age
        // gives a future time that still reads as now.
        Assert.Equal(caption, Ago.Text((ulong)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - secondsAgo)));
    }

    [Fact]
    public void CapitalizedStartsWithACapital()
    {
        Assert.Equal("Hace 3 horas", Ago.Capitalized((ulong)DateTimeOffset.UtcNow.AddHours(-3).AddMinutes(-1).ToUnixTimeSeconds()));
    }
}
