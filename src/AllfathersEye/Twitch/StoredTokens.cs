/*
 * Keeps a Twitch link's token set in a small JSON file and reads it back. StoredTokens holds the
 * values, and HasTokens and ExpiresUtc are computed from its fields. TokenStore does all file work
 * at FilePath, which callers must set before Save, or Save throws. Load returns null rather than
 * throwing, Save writes a sibling ".tmp" file and then swaps it in, and Delete removes both files
 * and ignores any error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AllfathersEye.Twitch
{
    public sealed class StoredTokens
    {
        /// <summary>
        /// Lifetime in seconds, taken from expires_in; Load passes 0 as the default when that field
        /// is absent.
        /// </summary>
        public int ExpiresInSeconds;

        public bool HasTokens
        {
            // Both tokens must be non-empty. A record with only an access token counts as having
            // no tokens, so Load discards it.
            get { return AccessToken.Length > 0 && RefreshToken.Length > 0; }
        }

        public DateTime ExpiresUtc
        {
            // Example: ObtainedUtc 12:00:00 with ExpiresInSeconds 3600 gives 13:00:00.
            get { return ObtainedUtc.AddSeconds(ExpiresInSeconds); }
        }

        public string AccessToken = "";
        public string RefreshToken = "";
        public string Login = "";
        public string UserId = "";
        public string Scopes = "";
        /// <summary>
        /// Stays MinValue when the file has no obtained_utc value that parses.
        /// </summary>
        public DateTime ObtainedUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Twitch link credentials on disk as plain JSON at <see cref="FilePath"/>.
    ///
    /// Saves go through a temporary file that then replaces the old one, so an interrupted save does not leave a
    /// truncated file behind.
    /// </summary>
    public static class TokenStore
    {
        public static string FilePath { get; set; }

        public static bool Exists()
        {
            return !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath);
        }

        /// <summary>Returns null when no file exists or it is not usable.</summary>
        public static StoredTokens Load()
        {
            if (!Exists())
            {
                return null;
            }

            try
            {
                string raw = File.ReadAllText(FilePath, Encoding.UTF8);
                var fields = Json.ParseObject(raw);
                if (fields == null)
                {
                    return null;
                }

                StoredTokens t = new StoredTokens
                {
                    AccessToken = Json.Get(fields, "access_token"),
                    RefreshToken = Json.Get(fields, "refresh_token"),
                    Login = Json.Get(fields, "login"),
                    UserId = Json.Get(fields, "user_id"),
                    Scopes = Json.Get(fields, "scopes"),
                    ExpiresInSeconds = Json.GetInt(fields, "expires_in", 0)
                };

                DateTime obtained;
                // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal
                // converts any stated offset to UTC. Either way the result is a UTC instant.
                if (DateTime.TryParse(Json.Get(fields, "obtained_utc"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out obtained))
                {
                    t.ObtainedUtc = obtained;
                }

                // A parsed file that lacks either token is treated the same as no file.
                return t.HasTokens ? t : null;
            }
            catch (Exception)
            {
                // Read, parse and field errors all return null, the same result as a missing file.
                return null;
            }
        }

        public static void Save(StoredTokens tokens)
        {
            if (string.IsNullOrEmpty(FilePath))
            {
                throw new InvalidOperationException("TokenStore.FilePath is not set");
            }

            if (tokens == null)
            {
                throw new ArgumentNullException("tokens");
            }

            string directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temporary file sits next to the target, so Replace and Move stay on one volume.
            string temp = FilePath + ".tmp";
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            // Load never reads this key back.
            sb.Append("  \"_comment\": \"Allfather's Eye Twitch tokens. Keep private, do not share this file.\",\n");
            sb.Append("  \"access_token\": \"").Append(Json.Escape(tokens.AccessToken)).Append("\",\n");
            sb.Append("  \"refresh_token\": \"").Append(Json.Escape(tokens.RefreshToken)).Append("\",\n");
            sb.Append("  \"login\": \"").Append(Json.Escape(tokens.Login)).Append("\",\n");
            sb.Append("  \"user_id\": \"").Append(Json.Escape(tokens.UserId)).Append("\",\n");
            sb.Append("  \"scopes\": \"").Append(Json.Escape(tokens.Scopes)).Append("\",\n");
            sb.Append("  \"expires_in\": ").Append(tokens.ExpiresInSeconds.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"obtained_utc\": \"")
              .Append(tokens.ObtainedUtc.ToString("o", CultureInfo.InvariantCulture)).Append("\"\n");
            sb.Append("}\n");

            // new UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));

            // An existing file is replaced; otherwise the temporary file is moved into place.
            if (File.Exists(FilePath))
            {
                // Passing null as the backup path means no copy of the old file is kept.
                File.Replace(temp, FilePath, null);
            }
            else
            {
                File.Move(temp, FilePath);
            }
        }

        public static void Delete()
        {
            try
            {
                if (Exists())
                {
                    File.Delete(FilePath);
                }

                // Also removes a .tmp file left by a save that stopped after writing but before
                // the swap.
                string temp = FilePath + ".tmp";
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
