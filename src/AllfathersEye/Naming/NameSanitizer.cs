using System;

namespace AllfathersEye.Naming
{
  //  Turns whatever a streamer's client gave us into a valid creature name.
  public static class NameSanitizer
  {
    //  Longer names are cut to this length.
    public const int MaxLength = 25;

    //  Tries the display name first and falls back to the login.
    public static bool TrySanitize(string displayName, string login, out string result)
    {
      if (TryClean(displayName, out result))
      {
        return true;
      }
      // The login is used only when the display name is rejected.
      if (TryClean(login, out result))
      {
        return true;
      }
      result = null;
      return false;
    }

    public static bool TryClean(string candidate, out string result)
    {
      result = null;
      if (string.IsNullOrEmpty(candidate))
      {
        return false;
      }

      string trimmed = candidate.Trim();
      if (trimmed.Length == 0)
      {
        return false;
      }

      // One disallowed character, including an inner space, rejects the whole name rather than
      // being stripped.
      for (int i = 0; i < trimmed.Length; i++)
      {
        if (!IsAllowed(trimmed[i]))
        {
          return false;
        }
      }

      // The cut happens after validation, so a valid 30-character name keeps its first 25.
      result = trimmed.Length > MaxLength ? trimmed.Substring(0, MaxLength) : trimmed;
      return true;
    }

    private static bool IsAllowed(char c)
    {
      return (c >= 'a' && c <= 'z')
          || (c >= 'A' && c <= 'Z')
          || (c >= '0' && c <= '9')
          || c == '_';
    }
  }
}
