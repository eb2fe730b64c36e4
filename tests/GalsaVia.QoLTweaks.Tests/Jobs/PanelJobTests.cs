using System;
using System.IO;
using System.Linq;
using GalsaVia.QoLTweaks.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class PanelJobTests
    {
        private readonly ITestOutputHelper _out;
        public PanelJobTests(ITestOutputHelper output) { _out = output; }

        [Fact]
        public void Probe()
        {
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-h17-" + Guid.NewGuid().ToString("N"));
            var log = new StringWriter();
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder });
            EngineHost.Output = log;
            try
            {
                scene.Execute(":join Ann");
                scene.Execute(":wait 3");
                foreach (var row in scene.Panel.PlayerItemControllers)
                    _out.WriteLine(row._playerNameText.text + ": " + string.Join(",", row.GetComponentsInChildren<Button>(true).Select(b => b.name + (b.interactable ? "" : "(x)"))));
                scene.Execute(":press @");
                _out.WriteLine("input=[" + MonoSingleton<UIManager>.I.MessageInput.text + "]");
                scene.Execute(":press ID");
                _out.WriteLine(log.ToString());
            }
            finally
            {
                scene.Execute(":quit");
                EngineHost.Output = Console.Out;
                Directory.Delete(gameFolder, true);
            }
        }
    }
}
