using NAudio.Vorbis;
using NAudio.Wave;
using Xunit;

namespace Program.Tests;

// The Vorbis stand-in as the client uses it: Sound.OpenAudioStream opens .ogg files as a WaveStream,
// Sound.PlayPathsPcm copies it whole into memory and takes its length as the duration,
// AudioBus plays it through a sample provider and rewinds it (Position = 0) to loop.
// data/tone.ogg: 0.25 s of stereo 22050 Hz tones (440 Hz left, 660 Hz right), made with oggenc.
public class VorbisTests
{
    static readonly string Tone = Path.Combine(AppContext.BaseDirectory, "data", "tone.ogg");

    [Fact]
    public void Decodes_whole_file_as_float_pcm_with_the_length_it_reports()
    {
        using WaveStream r = new VorbisWaveReader(Tone);
        Assert.Equal(WaveFormatEncoding.IeeeFloat, r.WaveFormat.Encoding);
        Assert.Equal(22050, r.WaveFormat.SampleRate);
        Assert.Equal(2, r.WaveFormat.Channels);

        var ms = new MemoryStream();
        r.CopyTo(ms);
        Assert.Equal(r.Length, ms.Length);
        int totalMs = (int)(ms.Length / (double)r.WaveFormat.AverageBytesPerSecond * 1000);
        Assert.InRange(totalMs, 240, 260);

        var f = new float[ms.Length / 4];
        Buffer.BlockCopy(ms.ToArray(), 0, f, 0, (int)ms.Length);
        Assert.InRange(f.Max(Math.Abs), 0.3f, 1f);   // the tone, not silence
    }

    [Fact]
    public void Position_seeks_by_whole_frames_and_rewinds_for_looping()
    {
        using WaveStream r = new VorbisWaveReader(Tone);
        var first = new byte[4000];
        Assert.Equal(first.Length, r.Read(first, 0, first.Length));

        r.Position = r.Length / 2 + 3;                       // not on a frame: goes down to one
        Assert.Equal(0, r.Position % r.WaveFormat.BlockAlign);
        var rest = new MemoryStream();
        r.CopyTo(rest);
        Assert.Equal(r.Length - (r.Length / 2 + 3) / r.WaveFormat.BlockAlign * r.WaveFormat.BlockAlign, rest.Length);
        Assert.Equal(r.Length, r.Position);

        r.Position = 0;                                      // AudioBus loop
        var again = new byte[4000];
        Assert.Equal(again.Length, r.Read(again, 0, again.Length));
        Assert.Equal(first, again);

        var odd = new byte[1001];                            // count not on a frame: only whole frames come back
        Assert.Equal(1000, r.Read(odd, 0, odd.Length));
    }
}
