using System.Linq;
using Xunit;

public class CommandTests
{
    // The console command joins the debug functions: wear set around the player is what the
    // report then shows, and an unreadable number or word answers with the usage line.
    [Fact]
    public void FootpathCommandSetsAndReportsWear()
    {
        var player = Harness.Load();
        Heightmap.FindHeightmap(player.transform.position).GetAndCreateTerrainCompiler();
        var console = GameWorld.Console;

        console.TryRunCommand("footpath wear 0.8 1");
        Assert.Equal("Abnutzung 0.80 in 5 Punkten gesetzt.", console.m_chatBuffer.Last());
        console.TryRunCommand("footpath");
        Assert.Contains("w 0.800", console.m_chatBuffer[console.m_chatBuffer.Count - 3]);
        Assert.StartsWith("Bleibende Abdrücke:", console.m_chatBuffer.Last());

        console.TryRunCommand("footpath days 2");
        Assert.Equal("1 Zonen um 2 Tage weitergestellt.", console.m_chatBuffer.Last());
        foreach (var bad in new[] { "footpath wear x", "footpath wear NaN 1", "footpath days", "footpath wear 0.5 r", "footpath grow" })
        {
            console.TryRunCommand(bad);
            Assert.StartsWith("Aufruf: footpath", console.m_chatBuffer.Last());
        }
    }
}
