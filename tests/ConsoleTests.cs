using System.IO;
using AutoVerk.Example;
using Xunit;

namespace AutoVerk.Tests
{
    public class ConsoleTests
    {
        internal static Driver Game() => new Driver(Directory.CreateTempSubdirectory().FullName);

        [Fact]
        public void ARunTypedInTheConsoleFinishesWithItsOutcomeAndTheCentreMessage()
        {
            using var game = Game();
            game.Type("autoverk run wait seconds=1");
            Assert.Contains("wait 1 s starts when you close the console", game.Shown);
            game.Wait(1.5);
            game.Type("autoverk status");
            Assert.Contains("[message] AutoVerk: ok", game.Shown);
            Assert.Equal("finished: wait 1 s → ok", game.Shown[^1]);
        }
    }
}
