// Host stand-in settings: the LabFusion stand-in spawns through the game's pool; the tests add crates of their own to it.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LabFusion")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NukeStrike.Tests")]
