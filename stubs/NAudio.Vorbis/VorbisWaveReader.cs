// Stand-in for the NAudio.Vorbis package, which is not served here.
// VorbisWaveReader is the one type the client uses (Sound.cs: new VorbisWaveReader(path) as a WaveStream);
// the decoding is handed on to the served NVorbis package, and the samples come out as 32-bit IEEE float.
using System;
using NAudio.Wave;

namespace NAudio.Vorbis;

public sealed class VorbisWaveReader : WaveStream
{
    private readonly string _path;
    private NVorbis.VorbisReader _reader;
    private readonly WaveFormat _format;
    private float[] _buffer = Array.Empty<float>();

    public VorbisWaveReader(string path)
    {
        _path = path;
        _reader = new NVorbis.VorbisReader(path);
        _format = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat => _format;

    public override long Length => _reader.TotalSamples * _format.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * _format.BlockAlign;
        set
        {
            // NVorbis 0.10.5 cannot seek back to the start: on a fresh reader it throws, and on a stream
            // whose audio sits in one page it drops the first 512 frames. Rewinding (the loop case) reopens the file.
            if (value <= 0) { _reader.Dispose(); _reader = new NVorbis.VorbisReader(_path); return; }
            _reader.SamplePosition = Math.Clamp(value / _format.BlockAlign, 0, _reader.TotalSamples);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int floats = count / sizeof(float);
        floats -= floats % _format.Channels;
        if (_buffer.Length < floats) _buffer = new float[floats];
        int read = _reader.ReadSamples(_buffer, 0, floats);
        Buffer.BlockCopy(_buffer, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
