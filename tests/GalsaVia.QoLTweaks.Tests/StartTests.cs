/*
 * End-to-end check that the status command typed into chat is answered locally. A temporary game
 * folder is started, a player joins, the command runs, and the test checks the chat rows and the
 * rows recorded in NetworkStandIn.Sent.
 */
using System;
using System.IO;
using System.Linq;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalsaVia.QoLTweaks.Tests
{
    public class StartTests
    {
        [Fact]
        public void TypedStatusCommandIsAnsweredInChatAndNotSentToOtherPlayers()
        {
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-start-" + Guid.NewGuid().ToString("N"));
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder });
            try
            {
                scene.Join("Remy", 76561198000000042UL);
                // Only messages sent after this count are checked, so earlier traffic is ignored.
                int sentBefore = NetworkStandIn.Sent.Count;

                scene.Execute("/bsqol status");

                Assert.Contains(scene.ChatRows(), row => row.Contains("GalsaVia QoL status:"));
                // The typed command text itself must not appear in chat.
                Assert.DoesNotContain(scene.ChatRows(), row => row.Contains("/bsqol"));
                Assert.DoesNotContain(NetworkStandIn.Sent.Skip(sentBefore), sent => sent.channel == TextChannelManager.Channel);
            }
            finally
            {
                // The scene is quit before the folder is deleted, and the folder is deleted even
                // when an assertion fails.
                scene.Execute(":quit");
                Directory.Delete(gameFolder, true);
            }
        }
    }
}
