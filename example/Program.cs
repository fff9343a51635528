/*
 * Plays the given number of stages (default 6) from the given seed (default 1). It boots the host,
 * loads the plug-in, starts on itgolemplains, loads each next stage from run.nextStageScene and
 * prints the route.
 */
using System;
using System.Collections.Generic;
using RoR2;

namespace Example
{
    /// <summary>
    /// Plays a Simulacrum run with the plug-in loaded: dotnet run --project example [stages] [seed].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int stages = args.Length > 0 ? int.Parse(args[0]) : 6;
            ulong seed = args.Length > 1 ? ulong.Parse(args[1]) : 1;
            Game.Boot();
            Game.LoadPlugin();
            InfiniteTowerRun run = Game.StartRun(seed);
            List<string> visited = new List<string>();
            Game.LoadStage("itgolemplains");
            for (int stage = 1; stage <= stages; stage++)
            {
                visited.Add(SceneCatalog.mostRecentSceneDef.cachedName);
                Console.WriteLine($"--- Stage {stage}: {SceneCatalog.mostRecentSceneDef.cachedName}");
                Game.PlayStage(run);
                if (stage < stages)
                {
                    // The count is raised before the next load because SceneDirector seeds each
                    // stage's rng with seed plus stageClearCount.
                    run.stageClearCount++;
                    Game.LoadStage(run.nextStageScene.cachedName);
                }
            }
            Console.WriteLine($"Stages visited: {string.Join(" -> ", visited)}");
        }
    }
}
