/*
 * Builds a JSON array for the overlay backend, with one object for each shop action whose own
 * toggle and category toggle are both on. Each object carries the id, the lowercased category, the
 * configured price and the viewer cooldown setting. It carries a shared ready-at clock only when
 * one is set, and an unlock tier only while that tier is still ahead. It ends with a map of
 * labels, one for each available language code. A null shop simply leaves out every ready-at
 * clock.
 */
using System;
using System.Text;
using AllfathersEye.Shop;
using AllfathersEye.Twitch;

namespace AllfathersEye.Overlay
{
    /// <summary>
    /// What the backend needs to price, cool down and label the offers: the
    /// shared cooldown cohorts reduce to a ready-at clock per action here,
    /// where the live cooldown stores already hold them.
    /// </summary>
    internal static class CatalogExport
    {
        public static string Build(ShopService shop)
        {
            // Boss tier and viewer cooldown are read once, so every entry in one export uses the
            // same snapshot.
            BossTier boss = BossProgress.Current;
            int viewerCooldown = ModConfig.ViewerCooldownSeconds.Value;

            StringBuilder json = new StringBuilder(512);
            json.Append('[');
            // Skipped actions never clear this flag, so the comma logic puts separators only
            // between objects that were actually written.
            bool first = true;
            foreach (ActionDefinition action in ShopCatalog.Actions)
            {
                if (!ModConfig.ShopActionEnabled(action)
                    || !ModConfig.ShopCategoryEnabled(action.Category))
                {
                    continue;
                }

                if (!first)
                {
                    json.Append(',');
                }

                first = false;
                json.Append("{\"id\":\"").Append(Json.Escape(action.Id));
                json.Append("\",\"category\":\"")
                    .Append(action.Category.ToString().ToLowerInvariant());
                json.Append("\",\"price\":").Append(ModConfig.ShopPrice(action));
                json.Append(",\"viewerCooldown\":").Append(viewerCooldown);

                // A null shop or a ready-at of zero or less omits "until" entirely. The backend
                // only sees the key when a shared cooldown clock is running.
                long readyAt = shop != null ? shop.SharedReadyAtUtcMs(action) : 0L;
                if (readyAt > 0L)
                {
                    json.Append(",\"until\":").Append(readyAt);
                }

                // Present only while the current boss tier is still below the action's unlock
                // tier; the value is that tier's name in lowercase.
                if (boss < action.UnlockedAt)
                {
                    json.Append(",\"unlock\":\"");
                    json.Append(Json.Escape(action.UnlockedAt.ToString()
                        .ToLowerInvariant())).Append('"');
                }

                // Every language's own label rides along.
                json.Append(",\"names\":{");
                for (int i = 0; i < Texts.Available.Length; i++)
                {
                    string code = Texts.Available[i];
                    if (i > 0)
                    {
                        json.Append(',');
                    }

                    json.Append('"').Append(Json.Escape(code)).Append("\":\"");
                    json.Append(Json.Escape(Name(code, action))).Append('"');
                }
                json.Append('}');

                json.Append('}');
            }
            json.Append(']');
            return json.ToString();
        }

        private static string Name(string code, ActionDefinition action)
        {
            // A label that is empty, or that comes back equal to the key itself, counts as
            // missing. In that case the action's primary command stands in as its name for that
            // language.
            string label = Texts.GetIn(code, action.NameKey);
            return label.Length > 0 && label != action.NameKey
                ? label
                : ShopCatalog.PrimaryCommand(action);
        }
    }
}
