/*
 * Opens a WAV file and walks its RIFF chunks to find a PCM fmt chunk followed by a data chunk. It
 * then serves the data chunk as successive blocks of at most 4096 sample frames. Create owns the
 * FileStream: when the header is rejected or opening or parsing throws an IO or access error, it
 * closes the stream and returns null, and MediaFactory.Create passes that null on. ReadHeader
 * leaves the stream at the first sample, which is where Read starts. Read advances that position
 * until dataStart + dataLength. Each frame returned carries a native copy of its bytes with
 * needRelease set.
 */
using System;
using System.IO;
using System.Text;

using Alreno.Classes.Talmedor;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Reads PCM WAV files: the format and length from the header, and the samples as frames.
    /// </summary>
    public class AudioReader : IMediaReader
    {
        /// <summary>
        /// The fields of the WAV file's fmt chunk.
        /// </summary>
        public struct WaveFormat
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
        }

        /// <summary>
        /// Counted in sample frames, not bytes: with nBlockAlign 4 (16-bit stereo), one read takes
        /// up to 4096 * 4 = 16384 bytes.
        /// </summary>
        private const int SAMPLES_PER_READ = 4096;

        private FileStream stream;
        private WaveFormat audioFormat;
        private Duration duration;
        /// <summary>
        /// Byte offset of the first sample in the file.
        /// </summary>
        private long dataStart;
        /// <summary>
        /// Bytes of sample data, clipped to what the file really holds.
        /// </summary>
        private long dataLength;

        public WaveFormat AudioFormat
        {
            get { return audioFormat; }
        }

        public Duration Duration
        {
            get { return duration; }
        }

        public static void RegisterClass()
        {
            foreach (string extension in Constants.AUDIO_FORMATS)
            {
                MediaFactory.DefaultMapping[extension] = new MediaFactory.CreateReader(Create);
            }
        }

        /// <summary>
        /// An AudioReader for a readable PCM WAV file, else null.
        /// </summary>
        public static IMediaReader Create(string filePath)
        {
            AudioReader reader = new AudioReader();
            try
            {
                // FileShare.Read lets other readers open the file while this stream holds it.
                reader.stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (reader.ReadHeader())
                {
                    return reader;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Reached when the header is rejected or an IOException (EndOfStreamException
            // included) or access error was caught; the stream is closed before null is returned.
            reader.ReleaseResources();
            return null;
        }

        private bool ReadHeader()
        {
            BinaryReader header = new BinaryReader(stream);
            // These 12 bytes are the "RIFF" id, a 32-bit size and the "WAVE" id.
            if (stream.Length < 12 || Encoding.ASCII.GetString(header.ReadBytes(4)) != "RIFF")
            {
                return false;
            }
            // The RIFF size is discarded; the chunk walk below is bounded by the stream's real
            // length instead.
            header.ReadInt32();
            if (Encoding.ASCII.GetString(header.ReadBytes(4)) != "WAVE")
            {
                return false;
            }

            bool hasFormat = false;
            // Each chunk header is 8 bytes: a four-character id and an unsigned 32-bit body size.
            while (stream.Position + 8 <= stream.Length)
            {
                string chunk = Encoding.ASCII.GetString(header.ReadBytes(4));
                long size = header.ReadUInt32();
                // Chunk bodies are padded to an even length, so an odd size skips one more byte.
                // For example, a 17-byte body starting at offset 100 is followed by the next chunk
                // at 118.
                long next = stream.Position + size + (size & 1);
                // Only the first 16 bytes of fmt are read; any extension bytes are passed over by
                // seeking to next.
                if (chunk == "fmt " && size >= 16)
                {
                    audioFormat.wFormatTag = header.ReadInt16();
                    audioFormat.nChannels = header.ReadInt16();
                    audioFormat.nSamplesPerSec = header.ReadInt32();
                    audioFormat.nAvgBytesPerSec = header.ReadInt32();
                    audioFormat.nBlockAlign = header.ReadInt16();
                    audioFormat.wBitsPerSample = header.ReadInt16();
                    // Tag 1 is uncompressed PCM. A non-PCM tag, or a zero block align or sample
                    // rate, leaves hasFormat false, so a data chunk that follows is passed over.
                    hasFormat = audioFormat.wFormatTag == 1 && audioFormat.nBlockAlign > 0 && audioFormat.nSamplesPerSec > 0;
                }
                else if (chunk == "data" && hasFormat)
                {
                    dataStart = stream.Position;
                    // Clipping to the bytes left means a truncated file still yields the samples
                    // it does hold.
                    dataLength = Math.Min(size, stream.Length - dataStart);
                    // Duration in sample frames: 176400 bytes with block align 4 at 44100 Hz gives
                    // 44100 samples, which is one second.
                    duration = new Duration(dataLength / audioFormat.nBlockAlign, audioFormat.nSamplesPerSec);
                    return true;
                }
                // Skips chunks that are neither fmt nor data, and any data chunk met before a
                // valid fmt chunk.
                stream.Position = next;
            }
            return false;
        }

        /// <summary>
        /// Reads the next block of samples into native memory owned by the frame; 0 at the end.
        /// </summary>
        public int Read(out Frame frame, WLibWrapper.TalmedorFrameSize frameSize, WLibWrapper.TalmedorFrameType frameType)
        {
            frame = null;
            // Bytes from the current position to the end of the data chunk; chunks after it are
            // never read.
            long left = dataStart + dataLength - stream.Position;
            // The minimum is taken in long before the cast, so a large remainder cannot overflow
            // the int.
            int bytes = (int)Math.Min(left, (long)SAMPLES_PER_READ * audioFormat.nBlockAlign);
            if (bytes <= 0)
            {
                return 0;
            }

            byte[] samples = new byte[bytes];
            // The stream may return fewer bytes than asked for; everything below uses the count
            // actually read.
            bytes = stream.Read(samples, 0, bytes);
            frame = new Frame();
            frame.Data = WLibWrapper.AllocMem((uint)bytes);
            frame.needRelease = true;
            System.Runtime.InteropServices.Marshal.Copy(samples, 0, frame.Data, bytes);
            // Only the channel count and an 8-bit depth decide the type: more than one channel
            // gives PCM16_STEREO, otherwise 8-bit gives PCM8, otherwise PCM16.
            frame.TalmedorFrameType = audioFormat.nChannels > 1 ? WLibWrapper.TalmedorFrameType.TALMEDOR_FRAMETYPE_PCM16_STEREO :
                audioFormat.wBitsPerSample == 8 ? WLibWrapper.TalmedorFrameType.TALMEDOR_FRAMETYPE_PCM8 : WLibWrapper.TalmedorFrameType.TALMEDOR_FRAMETYPE_PCM16;
            // Width is the number of sample frames in this block, for example 16384 / 4 = 4096; a
            // partial trailing frame rounds down.
            frame.Width = bytes / audioFormat.nBlockAlign;
            frame.Height = 1;
            return bytes;
        }

        public void ReleaseResources()
        {
            if (stream != null)
            {
                stream.Close();
                // Nulling the stream makes repeated calls no-ops.
                stream = null;
            }
        }
    }
}
