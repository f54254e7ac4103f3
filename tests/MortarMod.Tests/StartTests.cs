/*
 * Checks plug-in startup: the translation table formats hover text with the loaded and capacity
 * counts, and a mortar can be built, using up the one Wood the helper supplies.
 */
using Xunit;

namespace MortarMod.Tests;

public class StartTests
{
    [Fact]
    public void TranslationsLoadAndFormatTheHoverText()
    {
        MortarText.Register();
        var hover = MortarText.Get("hover", 2, 5);
        Assert.Contains("2 / 5", hover);
        Assert.Contains("Rounds", hover);
    }

    [Fact]
    public void ThePluginRegistersABuildableMortar()
    {
        var mortar = TestGame.BuildMortar(0f, 6f);
        Assert.NotNull(mortar);
        Assert.Contains("0 / 5", mortar.GetHoverText());
        Assert.Equal(0, TestGame.Player.GetInventory().CountItems("$item_wood"));
        UnityEngine.Object.Destroy(mortar.gameObject);
        TestGame.Run(TestGame.Frame);
    }
}
