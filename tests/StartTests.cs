/*
 * Checks what the plugin applies at start: everything in a normal start, only the handshake when
 * headless, and nothing when disabled.
 */
using Xunit;

namespace PeldeBex.Revive.Tests;

public class StartTests
{
    [Fact]
    public void NormalStartAppliesAllFourGroups()
    {
        Assert.NotNull(TestWorld.Plugin);
        Assert.True(Plugin.CoreApplied);
    }

    [Fact]
    public void HeadlessStartAppliesOnlyTheHandshake()
    {
        Assert.True(TestWorld.HeadlessHandshakeOnly);
    }

    [Fact]
    public void DisabledStartAppliesNothing()
    {
        Assert.True(TestWorld.DisabledPatchedNothing);
    }
}
