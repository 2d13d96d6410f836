/*
 * Checks that ParseAutoCloseDelaySeconds turns empty or non-numeric text into 6 and clamps numbers
 * into 1 to 60.
 */
using SysaTo.UI;
using Xunit;

namespace SysaTo.Tests;

public class VoiceSessionSettingsTests
{
    [Theory]
    [InlineData("", 6)]
    [InlineData("abc", 6)]
    [InlineData("0", 1)]
    [InlineData("120", 60)]
    public void AutoCloseDelayIsParsedAndClamped(string? text, int stored)
    {
        Assert.Equal(stored, VoiceSessionSettings.ParseAutoCloseDelaySeconds(text));
    }
}
