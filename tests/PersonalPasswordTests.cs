using RemoteControl.Shared;
using Xunit;

namespace RemoteControl.Setup.Tests;

public sealed class PersonalPasswordTests
{
    [Fact]
    public void GeneratedNeedsProtectionAndTypedPhrasesNeedLength()
    {
        var secret = PersonalPassword.Generate();

        Assert.Matches("^[2-9A-HJ-NP-Za-km-z]{10}$", secret);
        Assert.Equal(secret[..5] + " " + secret[5..], PersonalPassword.Display(secret));
        Assert.True(PersonalPassword.CanSet(secret, true, 1));
        Assert.False(PersonalPassword.CanSet(secret, true, 0));
        Assert.False(PersonalPassword.CanSet(secret, false, 1));
        Assert.True(PersonalPassword.CanSet(new string('a', 15), false, 0));
        Assert.True(PersonalPassword.CanSet(new string('a', 128), false, 0));
        Assert.False(PersonalPassword.CanSet(new string('a', 14), false, 0));
        Assert.False(PersonalPassword.CanSet(new string('a', 129), false, 0));
    }
}
