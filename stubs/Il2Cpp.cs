// Stand-in for the game's interop layer (Il2CppInterop.Runtime and Il2CppSystem, not to be had here).
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        private static long _next;
        private static System.IntPtr Next() => (System.IntPtr)Interlocked.Increment(ref _next);

        /// <summary>Address of the native object: different for each object, copies included.</summary>
        public System.IntPtr Pointer { get; private set; } = Next();

        public T TryCast<T>() where T : class => this as T;

        protected Il2CppObjectBase Copy()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = Next();
            return copy;
        }
    }
}

namespace Il2CppSystem
{
    public class Action<T> : Il2CppInterop.Runtime.Il2CppObjectBase
    {
        private readonly System.Action<T> _action;
        private Action(System.Action<T> action) => _action = action;
        public static implicit operator Action<T>(System.Action<T> action) => new(action);
        public void Invoke(T arg) => _action(arg);
    }
}
