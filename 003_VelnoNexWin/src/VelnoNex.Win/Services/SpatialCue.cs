/*
 * Plays one sfx clip through a shared WPF MediaPlayer with stereo pan and volume, outside Sound's
 * NAudio device and queue; each call stops the previous clip.
 */
using System;
using System.Windows.Media;

namespace VelnoNex.Win
{
    public static class SpatialCue
    {
        private static readonly MediaPlayer Player = new();

        public static void PlaySfx(string key, double pan = 0, double volume = 0.45)
        {
            if (!SoundSettings.SfxEnabled(key)) return;
            try
            {
                string path = Sound.Find("sfx", key) ?? "";
                if (string.IsNullOrWhiteSpace(path)) return;
                Player.Stop();
                Player.Open(new Uri(path));
                // Pan is clamped to -1..1 and volume to 0..1 before playback.
                Player.Balance = Math.Max(-1, Math.Min(1, pan));
                Player.Volume = Math.Max(0, Math.Min(1, volume));
                Player.Play();
            }
            catch { }
        }

        public static void Stop()
        {
            try { Player.Stop(); } catch { }
        }
    }
}
