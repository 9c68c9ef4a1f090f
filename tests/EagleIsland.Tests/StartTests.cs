/*
 * Checks that the game opens on the title, that the island holds three named rooms (compared as a
 * sorted set, so load order doesn't matter) and that chatter test0 loaded.
 */
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture game;

        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void GameOpensOnTheTitleWithTheIslandAndItsChatterLoaded()
        {
            Assert.Equal(Interface.Modes.Title, game.Do(() => Interface.Mode));
            Assert.Equal(new[] { "First Cave", "Sea Cave", "West Beach" }, game.Do(() => new System.Collections.Generic.SortedSet<string>(Island.Rooms.Keys)));
            Assert.NotNull(game.Do(() => ChatterMaster.GetChatter("test0")));
        }
    }
}
