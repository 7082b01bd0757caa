// Stand-in for the RenriMex loader's native adapter (see ModContext.cs): the base class of a launcher
// that starts a native core through the loader, or stands by while the game's own mod loader runs it.
using System;
using System.Reflection;
using RenriMex.ModLoader;

namespace RenriMex.NativeAdapter
{
    public abstract class NativeLoaderAdapter
    {
        protected abstract string ModId { get; }
        protected abstract string DisplayName { get; }
        protected abstract string CoreAssembly { get; }
        protected abstract string CoreType { get; }

        protected ModContext Context { get; private set; }

        protected abstract void Start(Assembly core);

        protected abstract void WhileNativeRuns(Assembly core);

        /// <summary>
        /// The loader's call: makes the mod's context and loads its core; WhileNativeRuns when the game's own mod
        /// loader already started the core (the core records its route under "&lt;ModId&gt;.applied"), else Start.
        /// </summary>
        public void Load()
        {
            Context = new ModContext(ModId, DisplayName);
            var core = Assembly.Load(new AssemblyName(CoreAssembly));
            core.GetType(CoreType, throwOnError: true);
            if (AppDomain.CurrentDomain.GetData(ModId + ".applied") is string) WhileNativeRuns(core);
            else Start(core);
        }
    }
}
