// Stand-in for another command-queue plug-in (CommandQueue Remastered): src knows it by "commandqueue" in its GUID.
using BepInEx;

namespace CommandQueue
{
    [BepInPlugin("com.sample.commandqueueremastered", "CommandQueue", "1.0.0")]
    public class CommandQueuePlugin : BaseUnityPlugin { }
}
