using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// A declared, user-visible setting of a native mod — rendered automatically by the game's own
    /// “Mod Settings” submenu as the right widget for its kind:
    ///   AddToggle → a switch (CheckButton),
    ///   AddSlider → a slider with a live value readout,
    ///   AddChoice → an option dropdown.
    /// Read the live value through these properties instead of caching your own copy.
    /// </summary>
    public interface ISetting
    {
        /// <summary>
        /// RevealMap reads this on every tick instead of caching it, so an applied change takes
        /// effect on the next tick.
        /// </summary>
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }

    }
}
