/*
 * Turns Ogg Opus, WAV or MP3 bytes into a mono float clip and plays it back through a lock-guarded
 * cursor. DecodeFile sniffs leading bytes, and for MP3 also the extension, to choose a decoder.
 * Every decoder downmixes by averaging channels. SamplePlayer serves the samples to a caller's
 * Read, fills any shortfall with silence and raises Ended once at the end. TogglePause, Seek and
 * Progress share the same lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Accounts;
using App.Text;
using Audio;
using Concentus;
using NLayer;

namespace Accounts
{
    public sealed class AudioClip
    {
        public float[] Samples = Array.Empty<float>();
        public int SampleRate = 48000;

        /// <summary>
        /// Duration is in seconds, so 96000 samples at 48000 gives 2.0. A non-positive rate gives
        /// 0.
        /// </summary>
        public double Duration => SampleRate <= 0 ? 0 : (double)Samples.Length / SampleRate;

        public static AudioClip DecodeFile(byte[] data, string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Content is checked before the extension. The extension can only select MP3.
            if (data.Length >= 4 && data[0] == (byte)'O' && data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S')
                return DecodeOpus(data);
            // Only "RI" and byte 8 are compared, not the full RIFF and WAVE tags.
            if (data.Length >= 12 && data[0] == (byte)'R' && data[1] == (byte)'I' && data[8] == (byte)'W')
                return DecodeWave(data);
            // Because && binds tighter than ||, the extension alone is enough. Otherwise an ID3
            // tag or a frame sync (0xFF followed by the top three bits set) must appear.
            if (extension == StringTable.CachedText513() || data.Length > 3 && (data[0] == (byte)'I' && data[1] == (byte)'D' && data[2] == (byte)'3' || data[0] == 0xFF && (data[1] & 0xE0) == 0xE0))
                return DecodeMp3(data);
            throw new InvalidDataException(StringTable.CachedText514());
        }

        private static AudioClip DecodeOpus(byte[] data)
        {
            List<byte[]> packets = OggOpusReader.ReadPackets(data, out int channels, out int preSkip);
            // The decoder is created with this clamped count, so the frame buffer stride must
            // match it.
            channels = Math.Clamp(channels, 1, 2);
            IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(48000, channels, null);
            // 960 samples is 20 ms at 48 kHz. This value only sets the initial capacity.
            var samples = new List<float>(packets.Count * 960);
            // 5760 samples per channel is 120 ms at 48 kHz, the longest Opus frame. The buffer is
            // interleaved.
            var frame = new short[5760 * channels];
            foreach (var packet in packets)
            {
                int decoded;
                // A packet that fails to decode is skipped, so the output gets shorter rather than
                // padded with silence.
                try { decoded = decoder.Decode(packet, frame, 5760, false); }
                catch (Exception) { continue; }
                for (int i = 0; i < decoded; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++) sum += frame[i * channels + c];
                    // Averages the channels and scales from 16-bit, so 32767 becomes about
                    // 0.99997.
                    samples.Add(sum / channels / 32768f);
                }
            }
            // The leading preSkip samples are dropped. The cap keeps a short clip from failing,
            // leaving it empty instead.
            return new AudioClip { Samples = samples.Skip(Math.Min(preSkip, samples.Count)).ToArray(), SampleRate = 48000 };
        }

        private static AudioClip DecodeWave(byte[] data)
        {
            int offset = 12;
            int sampleRate = 0;
            // These defaults apply if the data chunk comes before the fmt chunk. A sampleRate of 0
            // then makes the data chunk's format check throw.
            int channels = 1;
            int bitsPerSample = 16;
            while (offset + 8 <= data.Length)
            {
                string chunkId = Encoding.ASCII.GetString(data, offset, 4);
                int chunkSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 4));
                if (chunkSize < 0)
                    break;
                if (chunkId == StringTable.CachedText515())
                {
                    if (chunkSize < 16 || offset + 24 > data.Length)
                        throw new InvalidDataException(StringTable.CachedText517());
                    // Offsets count from the chunk start, whose payload begins 8 bytes in.
                    // Channels, rate and bit depth sit at payload offsets 2, 4 and 14.
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 10));
                    sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 12));
                    bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 22));
                }
                else if (chunkId == StringTable.CachedText516())
                {
                    // Only 16-bit samples are accepted. The format tag is not read.
                    if (bitsPerSample != 16 || sampleRate <= 0 || channels < 1)
                        throw new InvalidDataException(StringTable.CachedText517());
                    // A truncated chunk is clamped to the bytes present. For example, size 1000
                    // with 2 channels gives 1000/2/2 = 250 frames.
                    int frames = Math.Min(chunkSize, data.Length - offset - 8) / 2 / channels;
                    var samples = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++)
                            sum += BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset + 8 + (i * channels + c) * 2));
                        samples[i] = sum / channels / 32768f;
                    }
                    return new AudioClip { Samples = samples, SampleRate = sampleRate };
                }
                // Chunks are padded to an even length. The sum is done in long so a huge size
                // cannot wrap.
                long next = (long)offset + 8 + chunkSize + (chunkSize & 1);
                if (next > data.Length)
                    break;
                offset = (int)next;
            }
            // This is reached when no data chunk was found.
            throw new InvalidDataException(StringTable.CachedText518());
        }

        private static AudioClip DecodeMp3(byte[] data)
        {
            using var mpeg = new MpegFile(new MemoryStream(data));
            // Guards the averaging division against a zero channel count.
            int channels = Math.Max(1, mpeg.Channels);
            int sampleRate = mpeg.SampleRate;
            var samples = new List<float>();
            var buffer = new float[4608];
            int read;
            while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                // Only complete interleaved groups are averaged. A trailing partial group in a
                // read is dropped. NLayer already yields floats, so there is no 32768 scaling.
                for (int i = 0; i + channels - 1 < read; i += channels)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++) sum += buffer[i + c];
                    samples.Add(sum / channels);
                }
            }
            return new AudioClip { Samples = samples.ToArray(), SampleRate = sampleRate };
        }
    }
}

namespace Audio
{
    /// <summary>
    /// The cursor position, pause state and finished state are changed under gate, so Read can run
    /// on a different thread from TogglePause and Seek.
    /// </summary>
    public sealed class SamplePlayer
    {
        private readonly object gate=new();
        private readonly AudioClip clip;
        /// <summary>
        /// Counts mono samples from the clip start.
        /// </summary>
        public long position;
        public bool paused,finished;
        public SamplePlayer(AudioClip clip){this.clip=clip;}
        public AudioClip Clip=>clip;
        public event Action? Ended;
        /// <summary>
        /// Reports seconds played, not a fraction of the clip.
        /// </summary>
        public double Progress{get{lock(gate)return Clip.SampleRate>0?(double)position/Clip.SampleRate:0;}}
        /// <summary>
        /// Always returns count, zero-filling whatever it did not copy. For example, with 100
        /// samples left and a count of 256, it copies 100, clears 156, sets finished and raises
        /// Ended.
        /// </summary>
        public int Read(float[] buffer,int offset,int count)
        {
            var raise=false;
            lock(gate){
                int written=0;
                if(!paused&&!finished){
                    written=(int)Math.Min(count,Clip.Samples.Length-position);
                    if(written>0)Array.Copy(Clip.Samples,position,buffer,offset,written);
                    position+=Math.Max(0,written);
                    // Once finished is set this branch stops running, so Ended fires only on the
                    // transition.
                    if(position>=Clip.Samples.Length){finished=true;raise=true;}
                }
                if(written<count)Array.Clear(buffer,offset+Math.Max(0,written),count-Math.Max(0,written));
            }
            // Raised after the lock is released. A handler's exception is swallowed so Read still
            // returns.
            if(raise){try{Ended?.Invoke();}catch{}}
            return count;
        }
        public void TogglePause(){lock(gate)paused=!paused;}
        /// <summary>
        /// Seeking is relative to the current position. At 48000 Hz, position 96000 with Seek(-5)
        /// clamps to 0. The upper bound is the last sample, and clearing finished lets Ended fire
        /// again.
        /// </summary>
        public void Seek(double seconds){lock(gate){position=Math.Clamp(position+(long)(seconds*Clip.SampleRate),0,Math.Max(0,Clip.Samples.Length-1));finished=false;}}
    }
}
