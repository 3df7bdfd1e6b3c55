/*
 * Checks that bracketed terms get a rounded size and a hex colour tag, an unclosed bracket stays
 * as is, and Strip only removes the brackets.
 */
using UnityEngine;
using UnityStandIn;
using Xunit;

public class StoryTermMarkupTests
{
    [Fact]
    public void BracketedTermsAreColouredAndSized()
    {
        Engine.Boot();
        string s = StoryTermMarkup.Apply("a [b] c [d", Color.red, 119.6f);
        Assert.Equal("a <size=120%><color=#FF0000>b</color></size> c [d", s);
        Assert.Equal("a b c [d", StoryTermMarkup.Strip("a [b] c [d"));
    }
}
