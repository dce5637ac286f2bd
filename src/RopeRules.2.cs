namespace CysaNo
{
    /// <summary>
    /// Shot state cycles Ready to Flying to Reloading; reload and flight block firing
    /// independently.
    /// </summary>
    public enum ShotMode { Ready, Flying, Reloading }
    /// <summary>
    /// IdentifyingPress covers the hold-threshold window before a press becomes a step or a held
    /// move.
    /// </summary>
    public enum RopeMode { Free, Suspended, IdentifyingPress, Ascending, Descending }
    public enum AssistKind { None, GroundStart, JumpClimb }
    public enum GrappleCommand { None, Fire, Release }
}
