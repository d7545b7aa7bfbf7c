namespace ValheimDeepWaters;

// Saved as an int in parked-line saves: keep the order.
internal enum FishingPhase { Waiting, Bite, Fighting }

// None is the lure left still.
internal enum RetrieveStyle { None, SlowRoll, Steady, Burn, StopAndGo, Twitch, Hop }

// Parsed by name from BaitDefinition.LureKind; Boss is a boss fish's own lure.
internal enum LureKind { None, Spoon, Spinner, Crankbait, Jig, SoftPlastic, TexasRig, Swimbait, Topwater, Fly, Boss }

// Both packed into 4 bits and stored as ints in ZDOs: at most 16 values, keep the order.
internal enum RodEvent { None = 0, Cast, CatchLift, Snap, HookSet, Twitch, Nibble }
internal enum FishFx { None = 0, Bite, Nibble, HookSet, Splash, Leap, Snap, Landing, Hump, TailSlap, Rear, Crash }

internal enum SerpentMove { None, Circle, Charge, Rear }
internal enum SuitorState { Wander, Approach, Nibbling, Leaving, Fleeing }

// Config enums: the names are what the player sees.
internal enum StepControl { MouseWheel, AltMouseWheel, MouseSideButtons }
internal enum WeightUnit { Kilograms, Pounds }

// Read by name from the fish data; all but Any, Ocean and DeepOcean are fresh water.
public enum WaterType { Any, Freshwater, Lake, River, Ocean, DeepOcean }
