// Stand-in for the Dec library's base class (the library is not served here): the game's mod loader
// calls PostLoad on every Dec a mod holds once all mods are loaded.
using System;

namespace Dec
{
    public class Dec
    {
        public virtual void PostLoad(Action<string> reporter) { }
    }
}
