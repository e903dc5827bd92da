using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiskHub.Tests;

// The stand-in game keeps its state in statics, so all tests share one collection.
[CollectionDefinition("Game")]
public class GameCollection { }
