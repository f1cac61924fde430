namespace AllfathersEye.Twitch
{
    /// <summary>
    /// What may vouch for a server when the runtime's own certificate store cannot. A certificate for another host
    /// is refused in every mode (TlsTrust).
    /// </summary>
    public enum TlsValidationMode
    {
        // The chain may end at one of the roots bundled with the mod.
        PinnedRoots,

        // Only the runtime's own store counts.
        SystemOnly
    }
}
