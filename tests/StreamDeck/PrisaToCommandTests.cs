/*
 * Drives the PrisaTo test deck: a key set to the fuel action shows the FUEL title, and a press and
 * release write the command file under root. ControlDeckCommandFileReader must then accept that
 * file as ENGINEER_FUEL. The collection attribute keeps these tests from running in parallel with
 * others in the same collection.
 */
using System;
using System.IO;
using DalroLia.V2.StreamDeck;
using Xunit;

namespace DalroLia.V2.Tests.StreamDeck
{
    /// <summary>Built once the StreamDeck module (003) has its project; see the tests csproj.</summary>
    [Collection("LMU REST 6397")]
    public class PrisaToCommandTests
    {
        [Fact]
        public void KeyUpWritesACommandTheModuleReaderAccepts()
        {
            string root = TestFolders.New();
            using (var deck = PrisaToTests.Start(root))
            {
                deck.Appear("k1", "fuel");
                Assert.True(PrisaToTests.Title(deck, "k1", "FUEL"));
                deck.KeyDown("k1");
                deck.KeyUp("k1");
                string file = Path.Combine(root, ControlDeckCommandFileReader.CommandFileName);
                // Polls up to 100 × 100 ms = 10 s for the command file to appear.
                for (int i = 0; i < 100 && !File.Exists(file); i++) System.Threading.Thread.Sleep(100);
                var result = new ControlDeckCommandFileReader(root).ReadOnce(DateTime.UtcNow);
                Assert.True(result.Accepted, result.FailureCode);
                Assert.Equal("ENGINEER_FUEL", result.Command.CommandId);
            }
        }
    }
}
