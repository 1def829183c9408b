// Stand-in for the mod loader (MelonLoader, MelonLoader.Utils): the mod base class with its
// Harmony instance and logger, coroutines that the host program resumes once a frame, and the
// UserData folder, each the current player's own.
using System.Collections;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType; public readonly string Name, Version, Author;
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public readonly string Developer, Name;
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
    }

    public sealed class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string name;
            public Instance(string name) => this.name = name;
            public void Msg(string text) => Console.WriteLine($"[{Stubs.Seat.Current.Name}] [{name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{Stubs.Seat.Current.Name}] [{name}] [warning] {text}");
        }
    }

    public abstract class MelonMod
    {
        private HarmonyLib.Harmony harmony;
        public HarmonyLib.Harmony HarmonyInstance => harmony ??= new HarmonyLib.Harmony(GetType().Assembly.GetName().Name);
        public MelonLogger.Instance LoggerInstance { get; }
        protected MelonMod() => LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetCustomAttributes(typeof(MelonInfoAttribute), false).OfType<MelonInfoAttribute>().FirstOrDefault()?.Name ?? GetType().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonCoroutines
    {
        private sealed class State { public readonly List<IEnumerator> running = []; }
        /// <summary>Runs the routine to its first yield now; the rest resumes in later frames.</summary>
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) Stubs.Seat.Current.Get<State>().running.Add(routine);
            return routine;
        }
        /// <summary>The end of the current player's frame: each running routine resumes once.</summary>
        public static void Process()
        {
            var running = Stubs.Seat.Current.Get<State>().running;
            foreach (var routine in running.ToArray()) if (!routine.MoveNext()) running.Remove(routine);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private sealed class State { public string folder = Path.Combine(Environment.CurrentDirectory, "UserData"); }
        public static string UserDataDirectory { get => Stubs.Seat.Current.Get<State>().folder; set => Stubs.Seat.Current.Get<State>().folder = value; }
    }
}
