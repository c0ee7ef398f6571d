// The LabFusion stand-in spawns through the game's pool.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LabFusion")]
