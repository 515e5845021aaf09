// Stand-in for SenseLib.Utils.DataIO's file classes (the real sensor library cannot be had): frame
// record files, text files and uncompressed AVI video, written from what the program's files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Text;
using SenseLib.Utils.FrameOperations;

namespace SenseLib.Utils.DataIO
{
    /// <summary>
    /// With frames, every WriteData(byte[]) is one record: the marker "SLFR", the payload length
    /// and its CRC-32 (little-endian), then the payload. A damaged record fails its CRC and the
    /// reader finds the next marker. Without frames, bytes and text are written as they are.
    /// </summary>
    public class FileWriter
    {
        internal static readonly byte[] Marker = Encoding.ASCII.GetBytes("SLFR");
        internal const int HeaderSize = 12;

        private readonly FileStream stream;
        private readonly bool frames;
        private readonly Logger errors = new Logger(int.MaxValue, "", true);

        public FileWriter(string directory, SensorType type, string name, bool frames)
            : this(Path.Combine(directory, type + (name == "" ? "" : " " + name) + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff") + ".txt"), frames)
        {
        }

        public FileWriter(string path, bool frames)
        {
            stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            this.frames = frames;
        }

        public void WriteData(byte[] data)
        {
            if (!frames)
            {
                Write(data);
                return;
            }
            var record = new byte[HeaderSize + data.Length];
            Marker.CopyTo(record, 0);
            BitConverter.TryWriteBytes(record.AsSpan(4, 4), data.Length);
            BitConverter.TryWriteBytes(record.AsSpan(8, 4), Crc32.HashToUInt32(data));
            data.CopyTo(record, HeaderSize);
            Write(record);
        }

        public void WriteData(string text)
        {
            Write(Encoding.UTF8.GetBytes(text));
        }

        public void WriteNewLine()
        {
            WriteData(Environment.NewLine);
        }

        public void Close()
        {
            lock (stream)
            {
                try
                {
                    stream.Dispose();
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }
        }

        public int GetErrorCount()
        {
            return errors.GetEvents()?.Length ?? 0;
        }

        public string[] GetErrors()
        {
            return errors.GetEvents();
        }

        public void ClearErrors()
        {
            errors.Clear();
        }

        private void Write(byte[] bytes)
        {
            try
            {
                lock (stream)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                errors.Add(e);
            }
        }
    }

    /// <summary>Reads the frame records a FileWriter wrote.</summary>
    public class FileReader
    {
        private readonly FileStream stream;
        private readonly int maxRecord;

        /// <summary>Returned by ReadFrame and TryReadFrame at the end of the file; compare by reference.</summary>
        public byte[] EoF { get; } = new byte[0];

        /// <summary>maxRecord bounds a record's length; the last two arguments are not used.</summary>
        public FileReader(string path, int maxRecord, int unused1, int unused2)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            this.maxRecord = maxRecord;
        }

        /// <summary>Counts the records, 0 when one is damaged, then starts reading again from the beginning.</summary>
        public long EnumFrames()
        {
            stream.Position = 0;
            long count = 0;
            byte[] data;
            while ((data = ReadFrame()) != EoF)
            {
                if (data == null)
                {
                    count = 0;
                    break;
                }
                count++;
            }
            stream.Position = 0;
            return count;
        }

        /// <summary>The next record; null when it is damaged (the position stays on it), EoF at the end.</summary>
        public byte[] ReadFrame()
        {
            if (stream.Position >= stream.Length)
            {
                return EoF;
            }
            long start = stream.Position;
            var data = ReadRecord();
            if (data == null)
            {
                stream.Position = start;
            }
            return data;
        }

        /// <summary>Skips to the next intact record after the current position and reads it; EoF when there is none.</summary>
        public byte[] TryReadFrame()
        {
            long from = stream.Position + 1;
            var buffer = new byte[1 << 16];
            while (from < stream.Length)
            {
                stream.Position = from;
                int read = stream.Read(buffer, 0, buffer.Length);
                int found = buffer.AsSpan(0, read).IndexOf(FileWriter.Marker);
                if (found < 0)
                {
                    from += Math.Max(1, read - FileWriter.Marker.Length + 1);
                    continue;
                }
                stream.Position = from + found;
                var data = ReadRecord();
                if (data != null)
                {
                    return data;
                }
                from += found + 1;
            }
            stream.Position = stream.Length;
            return EoF;
        }

        public void Close()
        {
            stream.Dispose();
        }

        private byte[] ReadRecord()
        {
            var header = new byte[FileWriter.HeaderSize];
            if (stream.Read(header, 0, header.Length) < header.Length || !header.AsSpan(0, 4).SequenceEqual(FileWriter.Marker))
            {
                return null;
            }
            int length = BitConverter.ToInt32(header, 4);
            if (length < 0 || length > maxRecord || length > stream.Length - stream.Position)
            {
                return null;
            }
            var data = new byte[length];
            stream.ReadExactly(data);
            return Crc32.HashToUInt32(data) == BitConverter.ToUInt32(header, 8) ? data : null;
        }
    }

    /// <summary>
    /// Writes an uncompressed AVI (24-bit DIB frames, one video stream, idx1 index). Gray16 frames
    /// are stretched to their brightest pixel, body index frames show each body in its own gray.
    /// </summary>
    public class VideoWriter
    {
        private const int FramesStart = 224;
        private readonly BinaryWriter writer;
        private readonly int width, height, stride;
        private readonly ColorTypes type;
        private readonly List<uint> offsets = new List<uint>();

        public VideoWriter(string path, int width, int height, ColorTypes type, int fps)
        {
            this.width = width;
            this.height = height;
            this.type = type;
            stride = (width * 3 + 3) & ~3;
            writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write));

            Chunk("RIFF", 0); Fourcc("AVI ");
            Chunk("LIST", 192); Fourcc("hdrl");
            Chunk("avih", 56);
            Ints(1000000 / fps, stride * height * fps, 0, 0x10, 0, 0, 1, stride * height, width, height, 0, 0, 0, 0);
            Chunk("LIST", 116); Fourcc("strl");
            Chunk("strh", 56); Fourcc("vids"); Fourcc("DIB ");
            Ints(0, 0, 0, 1, fps, 0, 0, stride * height, -1, 0);
            writer.Write((short)0); writer.Write((short)0); writer.Write((short)width); writer.Write((short)height);
            Chunk("strf", 40);
            Ints(40, width, height);
            writer.Write((short)1); writer.Write((short)24);
            Ints(0, stride * height, 0, 0, 0, 0);
            Chunk("LIST", 0); Fourcc("movi");
        }

        public void WriteFrame(byte[] data)
        {
            WriteFrame(data, null);
        }

        /// <summary>Writes one frame; text, when not null, is drawn at its top left.</summary>
        public void WriteFrame(byte[] data, string text)
        {
            var bgra = ToBgra(data);
            if (text != null)
            {
                int size = Math.Max(1, height / 120);
                Transform.DrawText(bgra, width, height, ColorTypes.Color, text, 2 * size, 2 * size, size, true);
            }
            var dib = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int row = (height - 1 - y) * stride;
                for (int x = 0; x < width; x++)
                {
                    Buffer.BlockCopy(bgra, (y * width + x) * 4, dib, row + x * 3, 3);
                }
            }
            lock (writer)
            {
                offsets.Add((uint)(writer.BaseStream.Position - (FramesStart - 4)));
                Chunk("00db", dib.Length);
                writer.Write(dib);
            }
        }

        public void Close()
        {
            lock (writer)
            {
                long moviEnd = writer.BaseStream.Position;
                Chunk("idx1", offsets.Count * 16);
                foreach (var offset in offsets)
                {
                    Fourcc("00db");
                    Ints(0x10, (int)offset, stride * height);
                }
                long end = writer.BaseStream.Position;
                Patch(4, (int)(end - 8));
                Patch(48, offsets.Count);
                Patch(140, offsets.Count);
                Patch(FramesStart - 8, (int)(moviEnd - (FramesStart - 4)));
                writer.Dispose();
            }
        }

        private byte[] ToBgra(byte[] data)
        {
            if (type == ColorTypes.Color)
            {
                return (byte[])data.Clone();
            }
            var bgra = new byte[width * height * 4];
            int max = 1;
            if (type == ColorTypes.Gray)
            {
                for (int i = 0; i < width * height; i++) max = Math.Max(max, BitConverter.ToUInt16(data, 2 * i));
            }
            for (int i = 0; i < width * height; i++)
            {
                byte gray = type == ColorTypes.Gray
                    ? (byte)(BitConverter.ToUInt16(data, 2 * i) * 255 / max)
                    : data[i] == 255 ? (byte)0 : (byte)(255 - 40 * Math.Min((int)data[i], 5));
                bgra[4 * i] = bgra[4 * i + 1] = bgra[4 * i + 2] = gray;
                bgra[4 * i + 3] = 255;
            }
            return bgra;
        }

        private void Chunk(string fourcc, int size)
        {
            Fourcc(fourcc);
            writer.Write(size);
        }

        private void Fourcc(string fourcc)
        {
            writer.Write(Encoding.ASCII.GetBytes(fourcc));
        }

        private void Ints(params int[] values)
        {
            foreach (var value in values) writer.Write(value);
        }

        private void Patch(long position, int value)
        {
            writer.BaseStream.Position = position;
            writer.Write(value);
        }
    }
}
