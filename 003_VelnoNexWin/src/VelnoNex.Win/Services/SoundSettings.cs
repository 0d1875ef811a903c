/*
 * Holds the on/off switches that Sound and SpatialCue check before playing anything, keyed by
 * category name. Apply takes a policy JSON object and overwrites the switches it names. Reads map
 * a voice pack name or an sfx key to a category and return that category's switch. All access goes
 * through one lock, and anything unknown or unreadable counts as on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VelnoNex.Win
{
    /// <summary>
    /// 玩家普通音效/语音开关（background/system_voice/player_voice/interface/general 及各玩法类别）。
    /// 由 <see cref="Apply"/> 用策略 JSON 覆盖，
    /// <see cref="Sound"/> 在每次播放音效、拼接语音前查阅。缺省均为开。
    /// </summary>
    public static class SoundSettings
    {
        private static readonly object Gate = new();

        /// <summary>
        /// The fixed set of categories. Apply only updates keys already here, so a policy cannot
        /// add new ones.
        /// </summary>
        private static readonly Dictionary<string, bool> Values = new(StringComparer.Ordinal)
        {
            ["background"] = true,
            ["system_voice"] = true,
            ["player_voice"] = true,
            ["interface"] = true,
            ["general"] = true,
            ["farm"] = true,
            ["ranch"] = true,
            ["pond"] = true,
            ["cards"] = true,
            ["casual"] = true,
            ["activity"] = true,
            ["sanguo"] = true,
            ["tower"] = true,
        };

        /// <summary>
        /// Background has its own property; the other switches are reached through VoiceEnabled and
        /// SfxEnabled.
        /// </summary>
        public static bool BackgroundEnabled => Read("background");

        /// <summary>整包覆盖开关（用于合并后的最终策略）。</summary>
        public static void Apply(JsonElement policy)
        {
            // A policy that is not an object is ignored, and every switch keeps its value.
            if (policy.ValueKind != JsonValueKind.Object) return;
            lock (Gate)
            {
                // Keys are copied first because Values is written inside the loop. A switch
                // missing from the policy keeps its current value; it is not reset to on.
                foreach (string key in Values.Keys.ToArray())
                {
                    if (policy.TryGetProperty(key, out JsonElement value))
                        Values[key] = ValueOn(value);
                }
            }
        }

        private static bool Read(string key)
        {
            // A key not in the table reads as on.
            lock (Gate) return !Values.TryGetValue(key, out bool on) || on;
        }

        private static bool ValueOn(JsonElement value)
        {
            try
            {
                switch (value.ValueKind)
                {
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        return value.GetBoolean();
                    case JsonValueKind.Number:
                        // Any nonzero number, such as 0.5 or -1, means on.
                        return value.GetDouble() != 0;
                    case JsonValueKind.String:
                        string text = value.GetString() ?? "";
                        // Empty text means on. Only the exact lowercase strings "0", "false",
                        // "off" and "no" turn a switch off, so "Off" reads as on.
                        return text.Length == 0
                            || (text != "0"
                                && text != "false"
                                && text != "off"
                                && text != "no");
                    default:
                        // null, objects and arrays count as on, as does any read failure.
                        return true;
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Case-insensitive substring test: "system" or "SYSTEM_x" read system_voice, while "male",
        /// "female" or null read player_voice.
        /// </summary>
        public static bool VoiceEnabled(string pack)
            => Read((pack ?? "").ToLowerInvariant().Contains("system", StringComparison.Ordinal)
                ? "system_voice" : "player_voice");

        public static bool SfxEnabled(string key)
        {
            // Blank keys are never blocked.
            if (string.IsNullOrWhiteSpace(key)) return true;
            return Read(CategoryOf(key));
        }

        /// <summary>
        /// The first matching rule wins, so the order matters. For example, eff_scratch_x is
        /// casual, eff_card_flip and eff_think are cards, and an unlisted key such as eff_xyz falls
        /// to general.
        /// </summary>
        private static string CategoryOf(string key)
        {
            if (key.StartsWith("eff_farm_", StringComparison.Ordinal)) return "farm";
            if (key.StartsWith("eff_ranch_", StringComparison.Ordinal)) return "ranch";
            if (key.StartsWith("eff_pond_", StringComparison.Ordinal)
                || key.StartsWith("eff_fish_", StringComparison.Ordinal)
                || key == "eff_splash") return "pond";
            if (key.StartsWith("eff_sg_", StringComparison.Ordinal)
                || key.StartsWith("eff_war_", StringComparison.Ordinal)) return "sanguo";
            if (key.StartsWith("eff_tower_", StringComparison.Ordinal)) return "tower";
            if (key.StartsWith("eff_candy_", StringComparison.Ordinal)
                || key.StartsWith("eff_fruit_", StringComparison.Ordinal)
                || key.StartsWith("eff_roulette_", StringComparison.Ordinal)
                || key.StartsWith("eff_scratch", StringComparison.Ordinal)
                || key.StartsWith("eff_slot_", StringComparison.Ordinal)
                || key.StartsWith("eff_horse_", StringComparison.Ordinal)) return "casual";
            if (key.StartsWith("eff_gift_", StringComparison.Ordinal)
                || key.StartsWith("eff_redpacket", StringComparison.Ordinal)
                || key.StartsWith("eff_egg_", StringComparison.Ordinal)
                || key.StartsWith("eff_sicbo_", StringComparison.Ordinal)
                || key.StartsWith("eff_wheel_", StringComparison.Ordinal)
                || key == "eff_jackpot") return "activity";
            if (key.StartsWith("eff_card_", StringComparison.Ordinal)
                || key.StartsWith("eff_chip", StringComparison.Ordinal)
                || key.StartsWith("eff_deal", StringComparison.Ordinal)
                || key.StartsWith("eff_shuffle", StringComparison.Ordinal)
                || key.StartsWith("eff_slap", StringComparison.Ordinal)
                || key.StartsWith("eff_pass_", StringComparison.Ordinal)
                || key.StartsWith("eff_straight_", StringComparison.Ordinal)
                || key.StartsWith("eff_plane_", StringComparison.Ordinal)
                || key.StartsWith("eff_bomb", StringComparison.Ordinal)
                || key.StartsWith("eff_tuoguan", StringComparison.Ordinal)
                || key.StartsWith("eff_untrust", StringComparison.Ordinal)
                || key.StartsWith("eff_gobang_", StringComparison.Ordinal)
                || key.StartsWith("eff_xiangqi_", StringComparison.Ordinal)
                || key.StartsWith("eff_domino_", StringComparison.Ordinal)
                || key == "eff_win" || key == "eff_lose"
                || key == "eff_again" || key == "eff_think" || key == "eff_tick") return "cards";
            if (key.StartsWith("eff_browse", StringComparison.Ordinal)
                || key == "eff_back" || key.StartsWith("eff_enter", StringComparison.Ordinal)
                || key.StartsWith("eff_loading", StringComparison.Ordinal)
                || key.StartsWith("eff_pop", StringComparison.Ordinal)
                || key.StartsWith("eff_notify", StringComparison.Ordinal)) return "interface";
            return "general";
        }
    }
}
