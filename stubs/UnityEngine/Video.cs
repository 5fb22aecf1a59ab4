// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public bool sendFrameReadyEvents { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public VideoSource source { get => sourceValue; set { if (value != sourceValue) { Stop(); sourceValue = value; } } }
        public string url { get => urlValue; set { if (value != urlValue) { Stop(); urlValue = value; } } }

        public long frame { get; private set; } = -1;
        public uint width => prepared ? clip.Width : 0;
        public uint height => prepared ? clip.Height : 0;
        public bool isPrepared => prepared;
        public double length => prepared ? clip.Seconds : 0;
        public Texture texture => target;

        enum Pending { None, Prepared, Failed }
        VideoSource sourceValue = VideoSource.VideoClip;
        string urlValue = "";
        ClipInfo clip;
        Pending pending;
        string pendingError;
        bool preparing, prepared, playing, playWhenPrepared, awoke, endReached;
        RenderTexture target;

        /// <summary>
        /// Unity prepares asynchronously and decodes the media; this stub reads only the MP4
        /// header, synchronously. It raises prepareCompleted or errorReceived on the next
        /// EngineUpdate through pending, not from inside this call.
        /// </summary>
        public void Prepare()
        {
            if (prepared || preparing) return;
            preparing = true;
            try
            {
                // Unlike Unity, a VideoClip source always fails here, and errorReceived is raised
                // on the next update.
                if (sourceValue != VideoSource.Url) throw new InvalidDataException("no video clip assigned (only URL sources are supported)");
                clip = Mp4Header.Read(LocalPath(urlValue));
                pending = Pending.Prepared;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException || e is UriFormatException)
            {
                pendingError = "Cannot read movie " + (string.IsNullOrEmpty(urlValue) ? "(empty url)" : urlValue) + ": " + e.Message;
                pending = Pending.Failed;
            }
        }

        public void Play()
        {
            if (prepared)
            {
                if (endReached && !playing) { frame = -1; endReached = false; }
                playing = true; return;
            }
            playWhenPrepared = true;
            Prepare();
        }

        public void Pause() { playing = false; playWhenPrepared = false; }

        public void Stop()
        {
            playing = playWhenPrepared = preparing = prepared = endReached = false;
            pending = Pending.None; pendingError = null; clip = null;
            frame = -1; target = null;
        }

        /// <summary>
        /// Unity advances by playback time; here frame moves by one per EngineUpdate call, whatever
        /// the clip's frame rate. No audio or picture is ever produced, so audioOutputMode,
        /// renderMode, skipOnDrop and waitForFirstFrame have no effect. Example: a 3-frame clip
        /// goes -1, 0, 1, 2, then raises loopPointReached, then returns to 0 when looping.
        /// </summary>
        internal override void EngineUpdate()
        {
            if (!awoke)
            {
                awoke = true;
                if (playOnAwake && !preparing && !prepared && !string.IsNullOrEmpty(urlValue)) Play();
            }
            if (pending == Pending.Failed)
            {
                string reason = pendingError; Stop();
                errorReceived?.Invoke(this, reason);
                return;
            }
            if (pending == Pending.Prepared)
            {
                pending = Pending.None; preparing = false; prepared = true;
                if (playWhenPrepared) { playWhenPrepared = false; playing = true; }
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!playing || !prepared) return;
            long last = clip.Frames - 1;
            if (frame < 0)
            {
                frame = 0; endReached = false;
                // The texture keeps the opaque black it was created with; unlike in Unity, no
                // video frames are ever drawn into it.
                target ??= new RenderTexture((int)clip.Width, (int)clip.Height) { name = "VideoPlayer texture" };
            }
            else if (frame >= last)
            {
                if (!endReached) { endReached = true; loopPointReached?.Invoke(this); }
                if (!playing || !prepared) return;
                if (!isLooping) { playing = false; return; }
                frame = 0; endReached = false;
            }
            else frame++;
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
        }

        /// <summary>
        /// Unity can stream network URLs; this stub accepts only file: URLs and plain paths. Any
        /// other scheme throws NotSupportedException, which Prepare turns into errorReceived.
        /// </summary>
        static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new FileNotFoundException("no url set");
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return new Uri(url).LocalPath;
            int colon = url.IndexOf("://", StringComparison.Ordinal);
            if (colon > 1) throw new NotSupportedException("only local files can be played here, not " + url.Substring(0, colon) + " URLs");
            return url;
        }
    }

    sealed class ClipInfo
    {
        public uint Width, Height;
        public double Seconds;
        public long Frames;
    }

    static class Mp4Header
    {
        const long MaxBox = 256L * 1024 * 1024;

        sealed class Track
        {
            public string Handler;
            public uint Id;
            public double TkhdWidth, TkhdHeight;
            public uint EntryWidth, EntryHeight;
            public long SampleCount = -1, TimeToSampleCount = -1;
            public uint MediaTimescale; public ulong MediaDuration;
            public uint DefaultSampleDuration;
            public long FragmentSamples; public ulong FragmentDuration;
        }

        public static ClipInfo Read(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("file not found");
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] moov = TopLevel(file, "moov") ?? throw new InvalidDataException("not an MP4 file (no moov box)");
            uint timescale = 0; ulong duration = 0, fragmentDuration = 0; Track video = null; bool sawMvhd = false;
            var trexDurations = new Dictionary<uint, uint>();
            Boxes(moov, (type, p) =>
            {
                if (type == "mvhd")
                {
                    Need(p, 4);
                    if (p[0] == 1) { Need(p, 32); timescale = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(20)); duration = BinaryPrimitives.ReadUInt64BigEndian(p.Slice(24)); }
                    else { Need(p, 20); timescale = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(12)); duration = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(16)); }
                    sawMvhd = true;
                }
                else if (type == "trak")
                {
                    var t = new Track();
                    ParseTrak(p, t);
                    if (video == null && (t.Handler == "vide" || t.Handler == null && t.EntryWidth > 0)) video = t;
                }
                else if (type == "mvex")
                    Boxes(p, (inner, q) =>
                    {
                        if (inner == "mehd") { Need(q, 8); fragmentDuration = q[0] == 1 ? (q.Length >= 12 ? BinaryPrimitives.ReadUInt64BigEndian(q.Slice(4)) : 0) : BinaryPrimitives.ReadUInt32BigEndian(q.Slice(4)); }
                        else if (inner == "trex") { Need(q, 20); trexDurations[BinaryPrimitives.ReadUInt32BigEndian(q.Slice(4))] = BinaryPrimitives.ReadUInt32BigEndian(q.Slice(12)); }
                    });
            });
            if (!sawMvhd) throw new InvalidDataException("MP4 has no movie header (mvhd)");
            if (video == null) throw new InvalidDataException("MP4 has no video track");
            if (duration == 0) duration = fragmentDuration;
            double seconds = timescale > 0 ? duration / (double)timescale : 0;
            if (seconds <= 0 && video.MediaTimescale > 0) seconds = video.MediaDuration / (double)video.MediaTimescale;
            long frames = video.SampleCount > 0 ? video.SampleCount : video.TimeToSampleCount > 0 ? video.TimeToSampleCount : 0;
            if (frames == 0 && trexDurations.Count > 0)
            {
                // Fragmented file: the samples are listed in the movie fragments' trun boxes.
                trexDurations.TryGetValue(video.Id, out video.DefaultSampleDuration);
                file.Position = 0;
                TopLevel(file, "moof", fragment => Fragment(fragment, video));
                frames = video.FragmentSamples;
                if (seconds <= 0 && video.MediaTimescale > 0) seconds = video.FragmentDuration / (double)video.MediaTimescale;
            }
            if (frames <= 0) frames = (long)Math.Round(seconds * 30);
            uint w = video.TkhdWidth >= 1 ? (uint)Math.Round(video.TkhdWidth) : video.EntryWidth;
            uint h = video.TkhdHeight >= 1 ? (uint)Math.Round(video.TkhdHeight) : video.EntryHeight;
            if (w == 0 || h == 0) throw new InvalidDataException("MP4 video track has no frame size");
            if (frames < 1) throw new InvalidDataException("MP4 video track has no frames");
            if (seconds <= 0) seconds = frames / 30.0;
            return new ClipInfo { Width = w, Height = h, Seconds = seconds, Frames = frames };
        }

        // Walks the file's top-level boxes; returns the payload of the first box of the wanted type,
        // or, when each is given, hands every such payload to it and returns null.
        static byte[] TopLevel(FileStream file, string wanted, Action<byte[]> each = null)
        {
            long end = file.Length, at = 0;
            byte[] header = new byte[8];
            while (at + 8 <= end)
            {
                file.Position = at;
                ReadExactly(file, header, 8);
                long size = BinaryPrimitives.ReadUInt32BigEndian(header);
                string type = Type(header, 4);
                int headerSize = 8;
                if (size == 1)
                {
                    ReadExactly(file, header, 8);
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(header); headerSize = 16;
                }
                else if (size == 0) size = end - at;
                if (size < headerSize || size > end - at) throw new InvalidDataException("corrupt MP4 box '" + type + "'");
                if (type == wanted)
                {
                    if (size - headerSize > MaxBox) throw new InvalidDataException(type + " box too large");
                    byte[] payload = new byte[size - headerSize];
                    ReadExactly(file, payload, payload.Length);
                    if (each == null) return payload;
                    each(payload);
                }
                at += size;
            }
            return null;
        }

        static void Fragment(byte[] moof, Track video)
        {
            Boxes(moof, (type, traf) =>
            {
                if (type != "traf") return;
                bool mine = false; uint defaultDuration = video.DefaultSampleDuration;
                Boxes(traf, (inner, p) =>
                {
                    if (inner == "tfhd")
                    {
                        Need(p, 8);
                        uint flags = BinaryPrimitives.ReadUInt32BigEndian(p) & 0xFFFFFF;
                        mine = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4)) == video.Id;
                        int at = 8 + ((flags & 0x1) != 0 ? 8 : 0) + ((flags & 0x2) != 0 ? 4 : 0);
                        if ((flags & 0x8) != 0) { Need(p, at + 4); defaultDuration = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(at)); }
                    }
                    else if (inner == "trun" && mine)
                    {
                        Need(p, 8);
                        uint flags = BinaryPrimitives.ReadUInt32BigEndian(p) & 0xFFFFFF;
                        uint count = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4));
                        video.FragmentSamples += count;
                        int at = 8 + ((flags & 0x1) != 0 ? 4 : 0) + ((flags & 0x4) != 0 ? 4 : 0);
                        int stride = 4 * (((flags & 0x100) != 0 ? 1 : 0) + ((flags & 0x200) != 0 ? 1 : 0) + ((flags & 0x400) != 0 ? 1 : 0) + ((flags & 0x800) != 0 ? 1 : 0));
                        if ((flags & 0x100) == 0) video.FragmentDuration += (ulong)count * defaultDuration;
                        else for (long i = 0; i < count && at + (i + 1) * stride <= p.Length; i++) video.FragmentDuration += BinaryPrimitives.ReadUInt32BigEndian(p.Slice(at + (int)(i * stride)));
                    }
                });
            });
        }

        static void ReadExactly(Stream s, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buffer, read, count - read);
                if (n <= 0) throw new InvalidDataException("unexpected end of file");
                read += n;
            }
        }

        static string Type(ReadOnlySpan<byte> b, int at) =>
            new string(new[] { (char)b[at], (char)b[at + 1], (char)b[at + 2], (char)b[at + 3] });

        // Calls visit(type, payload) for each box directly inside data.
        static void Boxes(ReadOnlySpan<byte> data, BoxVisitor visit)
        {
            int at = 0;
            while (at + 8 <= data.Length)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(at));
                string type = Type(data, at + 4);
                int headerSize = 8;
                if (size == 1)
                {
                    if (at + 16 > data.Length) break;
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.Slice(at + 8)); headerSize = 16;
                }
                else if (size == 0) size = data.Length - at;
                if (size < headerSize || size > data.Length - at) throw new InvalidDataException("corrupt MP4 box '" + type + "'");
                visit(type, data.Slice(at + headerSize, (int)size - headerSize));
                at += (int)size;
            }
        }

        delegate void BoxVisitor(string type, ReadOnlySpan<byte> payload);

        static void ParseTrak(ReadOnlySpan<byte> trak, Track t)
        {
            Boxes(trak, (type, p) =>
            {
                switch (type)
                {
                    case "tkhd":
                        {
                            Need(p, 4);
                            Need(p, p[0] == 1 ? 24 : 16);
                            t.Id = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(p[0] == 1 ? 20 : 12));
                            int at = p[0] == 1 ? 4 + 32 : 4 + 20;
                            at += 8 + 2 + 2 + 2 + 2 + 36;
                            Need(p, at + 8);
                            t.TkhdWidth = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(at)) / 65536.0;
                            t.TkhdHeight = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(at + 4)) / 65536.0;
                            break;
                        }
                    case "mdia": case "minf": case "stbl":
                        ParseTrak(p, t); break;
                    case "mdhd":
                        Need(p, 4);
                        if (p[0] == 1) { Need(p, 32); t.MediaTimescale = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(20)); t.MediaDuration = BinaryPrimitives.ReadUInt64BigEndian(p.Slice(24)); }
                        else { Need(p, 20); t.MediaTimescale = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(12)); t.MediaDuration = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(16)); }
                        break;
                    case "hdlr":
                        Need(p, 12); t.Handler = Type(p, 8); break;
                    case "stsd":
                        {
                            Need(p, 8);
                            uint count = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4));
                            var entries = p.Slice(8);
                            if (count > 0 && entries.Length >= 8 + 28)
                            {
                                if (IsVisual(Type(entries, 4)) || t.Handler == "vide")
                                {
                                    t.EntryWidth = BinaryPrimitives.ReadUInt16BigEndian(entries.Slice(8 + 24));
                                    t.EntryHeight = BinaryPrimitives.ReadUInt16BigEndian(entries.Slice(8 + 26));
                                }
                            }
                            break;
                        }
                    case "stsz":
                        Need(p, 12); t.SampleCount = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(8)); break;
                    case "stz2":
                        Need(p, 12); if (t.SampleCount < 0) t.SampleCount = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(8)); break;
                    case "stts":
                        {
                            Need(p, 8);
                            uint n = BinaryPrimitives.ReadUInt32BigEndian(p.Slice(4));
                            long total = 0;
                            for (int i = 0; i < n && 8 + i * 8 + 8 <= p.Length; i++) total += BinaryPrimitives.ReadUInt32BigEndian(p.Slice(8 + i * 8));
                            t.TimeToSampleCount = total;
                            break;
                        }
                }
            });
        }

        static bool IsVisual(string format) => format switch
        {
            "avc1" or "avc2" or "avc3" or "avc4" or "hvc1" or "hev1" or "vp08" or "vp09" or "av01" or "mp4v" or "encv" or "s263" or "jpeg" or "mjpa" or "dvh1" or "dvhe" => true,
            _ => false
        };

        static void Need(ReadOnlySpan<byte> p, int bytes)
        {
            if (p.Length < bytes) throw new InvalidDataException("truncated MP4 header box");
        }
    }
}
