namespace AllfathersEye.Twitch
{
    /// <summary>Where the device-code sign-in stands.</summary>
    public enum AuthState
    {
        NotConnected = 0,
        Requesting,
        WaitingForUser,
        Connected,
        Failed
    }
}
