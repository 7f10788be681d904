/*
 * Checks that a reset game boots into the main menu with the practice button showing.
 */
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class StartTests
    {
        [Fact]
        public void BootShowsTheMainMenu()
        {
            Game.Reset();
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Assert.True(Game.Shows("PRACTICE VS BOTS"));
        }
    }
}
