/*
 * Parses command-line flags into scene options, starts the scene, then feeds it standard input one
 * line at a time until a line quits it or input ends. Any unknown flag, or a flag missing its
 * value, prints usage and exits with code 2.
 */
using System;

namespace GalsaVia.QoLTweaks.Example
{
    /// <summary>
    /// The host's part: parse the options, build the stand-in game scene with the plug-in attached,
    /// then feed it one stdin line at a time (EOF acts like :quit).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new GameSceneOptions();
            for (int i = 0; i < args.Length; i++)
            {
                // value is null when the flag is last, which makes the name, folder and web flags
                // fail and ulong.TryParse return false.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                bool known;
                switch (args[i])
                {
                    case "--game": known = (options.GameFolder = value) != null; i++; break;
                    case "--name": known = (options.Name = value) != null; i++; break;
                    case "--steamid": known = ulong.TryParse(value, out options.SteamId); i++; break;
                    case "--code": known = ulong.TryParse(value, out options.LobbyCode); i++; break;
                    // The only flag with no value, so it does not skip the next argument.
                    case "--client": known = options.Client = true; break;
                    case "--web": known = (options.WebBaseAddress = value) != null; i++; break;
                    default: known = false; break;
                }
                if (!known)
                {
                    Console.Error.WriteLine("usage: example [--game DIR] [--name NAME] [--steamid ID] [--code LOBBYID] [--client] [--web URL]");
                    return 2;
                }
            }

            GameScene scene = GameScene.Start(options);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!scene.Execute(line))
                    return 0;
            }
            // End of input quits the game the same way a typed ":quit" does.
            scene.Execute(":quit");
            return 0;
        }
    }
}
