namespace RenriMex.NativeKit
{
    /// <summary>
    /// Which kind of game member a patch targets: a method, a property getter or setter, or a
    /// constructor.
    /// </summary>
    internal enum GamePatchKind { Method, Getter, Setter, Constructor }
}
