// Stands in for Splatform, Valheim's platform layer: the user id a map pin carries as its author.
namespace Splatform
{
    public readonly struct Platform
    {
        public Platform(string name) { m_name = name ?? ""; }
        public readonly string m_name;
        public override string ToString() { return m_name ?? ""; }
    }

    public readonly struct PlatformUserID
    {
        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? "";
        }

        public readonly Platform m_platform;
        public readonly string m_userID;

        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public override string ToString() { return m_platform + "_" + m_userID; }
    }
}
