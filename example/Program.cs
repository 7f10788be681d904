// The host's part, which the engine does for a real build: create the game's root object on the
// engine stand-in and run its frame loop in real time until the game quits. The command line is
// passed on as it is (the game reads -name and -autopilot itself).
using UnityEngine;
using WeTank;

new GameObject("GameRoot").AddComponent<GameRoot>();
EngineLoop.Run();
