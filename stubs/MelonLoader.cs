// Stand-in for MelonLoader, the mod loader (a host, not to be had here): the members the mod calls,
// writing log lines to the console.
namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new();
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => System.Console.WriteLine(text);
        public static void Error(string text) => System.Console.WriteLine(text);

        public class Instance
        {
            public void Msg(string text) => MelonLogger.Msg(text);
            public void Error(string text) => MelonLogger.Error(text);
        }
    }
}
