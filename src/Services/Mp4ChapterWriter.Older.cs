namespace VideoForge.Services;

/// <summary>
/// Writes a QuickTime text chapter track into MP4/MOV files.
/// Operates directly on the file: locates the top-level <c>moov</c> atom via
/// streaming parse, synthesises a new text track containing chapter sample
/// data, and appends a replacement <c>moov</c>. <c>mdat</c> referenced offsets
/// in the existing track are preserved because the original <c>mdat</c> is
/// never moved.
/// </summary>
public static class Mp4ChapterWriter
{
    /// <summary>Returns true when the file extension matches a format that
    /// <see cref="WriteChapters"/> knows how to mutate.</summary>
    public static bool IsSupported(string filePath)
    {
        // A path with no extension gives an empty string and is reported as unsupported.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext is ".mp4" or ".m4v" or ".m4a" or ".mov";
    }

    public static void WriteChapters(string filePath, IReadOnlyList<Models.ChapterInfo> chapters)
    {
        // FileShare.Read lets other readers open the file while it is being rewritten in place.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

        var (mdatOffset, mdatSize, mdatHeaderSize, moovOffset, moovData) = ParseTopLevel(fs);

        if (moovData is null || moovOffset < 0)
            throw new InvalidOperationException("moov atom not found");

        // Chapter samples are written at moovOffset and counted as the tail of mdat, so mdat must
        // end exactly where moov starts. Otherwise the grown mdat would swallow or overlap
        // whatever box lies between them.
        if (mdatOffset < 0 || mdatOffset + mdatSize != moovOffset)
            throw new InvalidOperationException("moov atom must directly follow mdat");

        var boxes = ParseBoxes(moovData, 8);
        var mvhd = boxes.First(b => b.Type == "mvhd").Data;
        var (timescale, durationTs) = ParseMvhd(mvhd);

        // The chapter track is the text track that a tref/chap points to; other text tracks are
        // subtitles and stay.
        var chapRefIds = boxes.Where(b => b.Type == "trak").SelectMany(b => ParseBoxes(b.Data, 8).Where(t => t.Type == "tref"))
            .SelectMany(t => ParseBoxes(t.Data, 8).Where(r => r.Type == "chap"))
            .SelectMany(r => Enumerable.Range(0, (r.Data.Length - 8) / 4).Select(i => ReadBE32(r.Data, 8 + 4 * i))).ToHashSet();
        var oldChapTrak = boxes.FirstOrDefault(b => b.Type == "trak" && GetHandler(b.Data) == "text" && chapRefIds.Contains(GetTrackId(b.Data)));

        // Samples are laid end to end from 0, so a first chapter later than 0 gets an untitled
        // sample before it.
        var sortedChaps = chapters.OrderBy(c => c.Time).ToList();
        if (sortedChaps.Count > 0 && sortedChaps[0].Time > TimeSpan.Zero)
            sortedChaps.Insert(0, new Models.ChapterInfo());
        var sampleData = new List<byte[]>();
        foreach (var ch in sortedChaps)
        {
            var nameBytes = System.Text.Encoding.UTF8.GetBytes(ch.Name);
            var sample = new byte[2 + nameBytes.Length];
            // Each text sample is a 16-bit big-endian byte length followed by UTF-8 text. For
            // example, "Intro" becomes 00 05 'I' 'n' 't' 'r' 'o'.
            sample[0] = (byte)(nameBytes.Length >> 8);
            sample[1] = (byte)(nameBytes.Length & 0xFF);
            Buffer.BlockCopy(nameBytes, 0, sample, 2, nameBytes.Length);
            sampleData.Add(sample);
        }

        // The samples are concatenated in the same sorted order as their stsz sizes and stts
        // durations, since the track stores one chunk of contiguous samples.
        var mdatPayload = sampleData.SelectMany(s => s).ToArray();

        // Chapter samples are appended right after the existing mdat (where the
        // old moov starts) so original samples never shift. The mdat size is
        // extended by mdatPayload.Length.
        long chapSampleFileOffset = moovOffset;
        var chapDurations = new List<long>();
        for (int i = 0; i < sortedChaps.Count; i++)
        {
            // This converts the chapter time into movie timescale units. For example, 90.5 s at
            // timescale 600 becomes 54300. Each duration is the next start minus this start.
            long startTs = (long)(sortedChaps[i].Time.TotalMilliseconds * timescale / 1000.0);
            // The last chapter runs to the movie duration from mvhd.
            long endTs = i + 1 < sortedChaps.Count
                ? (long)(sortedChaps[i + 1].Time.TotalMilliseconds * timescale / 1000.0)
                : durationTs;
            chapDurations.Add(endTs - startTs);
        }

        // A new chapter trak takes the next free track ID, and mvhd's next_track_ID (its last
        // field) moves past it.
        var chapTrackId = boxes.Where(b => b.Type == "trak").Max(b => GetTrackId(b.Data)) + 1;
        if (oldChapTrak is null)
            WriteBE32(mvhd, mvhd.Length - 4, chapTrackId + 1);
        var chapTrakBytes = oldChapTrak is not null
            ? BuildChapTrakFromExisting(oldChapTrak.Data, timescale, sampleData, chapDurations, chapSampleFileOffset)
            : BuildNewChapTrak(chapTrackId, timescale, durationTs, sampleData, chapDurations, chapSampleFileOffset);

        // Rebuild moov: remove any existing chapter trak and, when a new chapter
        // trak is created, add tref/chap to the media tracks.
        var newChildren = new List<byte>();
        foreach (var box in boxes)
        {
            if (box == oldChapTrak)
                continue; // drop old chapter track

            // The user data box keeps the file's tags; only its inline chapter list (chpl) goes.
            if (box.Type == "udta")
            {
                newChildren.AddRange(MakeBox("udta", ParseBoxes(box.Data, 8).Where(b => b.Type != "chpl").SelectMany(b => b.Data).ToArray()));
                continue;
            }

            // A tref/chap is added only when a new chapter track is built. A reused chapter track
            // keeps its track ID, so references already pointing at it stay valid.
            if (oldChapTrak is null && box.Type == "trak")
            {
                var handler = GetHandler(box.Data);
                if (handler is "vide" or "soun")
                {
                    // Update this trak's tref/chap to point at our new chapter trak.
                    var rewritten = EnsureTrefChap(box.Data, chapTrackId);
                    newChildren.AddRange(rewritten);
                    continue;
                }
            }

            newChildren.AddRange(box.Data);
        }

        // The chapter trak is appended after all other moov children.
        newChildren.AddRange(chapTrakBytes);

        var moovBytes = MakeBox("moov", newChildren.ToArray());
        var newMdatSize = mdatSize + mdatPayload.Length;

        // Write new mdat header (size field has changed).
        if (mdatHeaderSize == 16) // 64-bit size
        {
            // In a 16-byte header the 64-bit largesize sits after the 32-bit size field (value 1)
            // and the type, at offset 8.
            fs.Seek(mdatOffset + 8, SeekOrigin.Begin);
            WriteBE64(fs, newMdatSize);
        }
        else
        {
            if (newMdatSize > uint.MaxValue)
                throw new InvalidOperationException("mdat would exceed 4 GB but original uses 32-bit size; promoting header to largesize is not supported");
            fs.Seek(mdatOffset, SeekOrigin.Begin);
            // Values up to uint.MaxValue cast to int keep the same 32 bits, so sizes above 2 GB
            // are still written correctly as unsigned.
            WriteBE32(fs, (int)newMdatSize);
        }

        // Boxes after the old moov (free, uuid, meta) hold no samples; they follow the new moov.
        fs.Seek(moovOffset + moovData.Length, SeekOrigin.Begin);
        var tail = new byte[fs.Length - fs.Position];
        fs.ReadExactly(tail);

        // Append chapter samples at mdat tail, then moov and the boxes that followed it.
        fs.Seek(moovOffset, SeekOrigin.Begin);
        fs.Write(mdatPayload);
        fs.Write(moovBytes);
        fs.Write(tail);

        // Truncate remainder.
        fs.SetLength(fs.Position);
    }

    private static byte[] BuildChapTrakFromExisting(
        byte[] oldTrak,
        int movieTimescale,
        List<byte[]> samples,
        List<long> durations,
        long chunkOffset)
    {
        // Keep the existing trak's track ID, duration, dinf and stsd; rebuild
        // everything else from our new data.
        var boxes = ParseBoxes(oldTrak, 8);
        var oldTkhd = boxes.First(b => b.Type == "tkhd").Data;
        int trackId;
        long trackDurationTs;
        // Byte 8 is the tkhd version after the 8-byte header. Version 0 has 32-bit times, putting
        // trackID at 20 and duration at 28. Version 1 has 64-bit times, putting them at 28 and 36.
        if (oldTkhd[8] == 0)
        {
            trackId = ReadBE32(oldTkhd, 20);
            trackDurationTs = ReadBE32(oldTkhd, 28);
        }
        else
        {
            trackId = ReadBE32(oldTkhd, 28);
            trackDurationTs = ReadBE64(oldTkhd, 36);
        }
        // A zero or negative ID falls back to 3.
        if (trackId <= 0)
            trackId = 3;

        var oldMdia = boxes.First(b => b.Type == "mdia").Data;
        var mdiaBoxes = ParseBoxes(oldMdia, 8);
        var mdhd = mdiaBoxes.First(b => b.Type == "mdhd").Data;
        var minf = mdiaBoxes.First(b => b.Type == "minf").Data;

        // Reuse dinf and stsd from the old track.
        var minfKids = ParseBoxes(minf, 8);
        var oldDinf = minfKids.First(b => b.Type == "dinf").Data;
        var oldStbl = ParseBoxes(minfKids.First(b => b.Type == "stbl").Data, 8);
        var oldStsd = oldStbl.First(b => b.Type == "stsd").Data;

        // Keep the old track's media timescale. The durations come in movie units, so they are
        // scaled to it (1000 against a movie's 600, say).
        int timescale = mdhd[8] == 0 ? ReadBE32(mdhd, 20) : ReadBE32(mdhd, 28);
        durations = durations.Select(d => d * timescale / movieTimescale).ToList();

        // This body excludes version/flags, which MakeFullBox prepends. The offsets are: trackID
        // 8, duration 16, matrix 36..71. 0x00010000 is 1.0 in 16.16 fixed point, and 0x40000000 is
        // 1.0 in 2.30. Width and height stay zero.
        var tkhdBody = new byte[80];
        WriteBE32(tkhdBody, 8, trackId);          // track ID
        // The version-0 duration field is 32 bits, so longer durations are clamped.
        WriteBE32(tkhdBody, 16, (int)Math.Min(trackDurationTs, int.MaxValue));
        WriteBE32(tkhdBody, 36, 0x00010000);      // matrix a 1.0
        WriteBE32(tkhdBody, 52, 0x00010000);      // matrix d 1.0
        WriteBE32(tkhdBody, 68, 0x40000000);      // matrix w
        var newTkhd = MakeFullBox("tkhd", 0, 2, tkhdBody); // flags=2 (track in movie)

        // The mdhd version-0 body holds timescale at 8, duration at 12 and the packed language
        // code at 16.
        var mdhdData = new byte[20];
        WriteBE32(mdhdData, 8, timescale);
        WriteBE32(mdhdData, 12, (int)Math.Min(trackDurationTs * timescale / movieTimescale, int.MaxValue));
        WriteBE16(mdhdData, 16, 0x55c4);          // language "und"
        var newMdhd = MakeFullBox("mdhd", 0, 0, mdhdData);

        // Handler type "text" + name "ChapterHandler".
        var nameBytes = System.Text.Encoding.ASCII.GetBytes("ChapterHandler\0");
        // The hdlr body holds pre_defined at 0, the handler type at 4, 12 reserved bytes, and then
        // the null-terminated name at 20. GetHandler reads the type at box offset 16, which is 8 +
        // 4 + 4.
        var hdlrData = new byte[20 + nameBytes.Length];
        Array.Copy(System.Text.Encoding.ASCII.GetBytes("text"), 0, hdlrData, 4, 4);
        Buffer.BlockCopy(nameBytes, 0, hdlrData, 20, nameBytes.Length);
        var newHdlr = MakeFullBox("hdlr", 0, 0, hdlrData);

        var newStbl = BuildStbl(oldStsd, samples, durations, chunkOffset);

        // A text track carries a null media header.
        byte[] newNmhd = MakeFullBox("nmhd", 0, 0, Array.Empty<byte>());
        var newMinf = MakeBox("minf", Concat(newNmhd, oldDinf, newStbl));

        var newMdia = MakeBox("mdia", Concat(newMdhd, newHdlr, newMinf));
        return MakeBox("trak", Concat(newTkhd, newMdia));
    }

    private static byte[] BuildNewChapTrak(
        int trackId,
        int timescale,
        long durationTs,
        List<byte[]> samples,
        List<long> durations,
        long chunkOffset)
    {
        var tkhd = new byte[80];
        WriteBE32(tkhd, 8, trackId);
        WriteBE32(tkhd, 16, (int)Math.Min(durationTs, int.MaxValue));
        WriteBE32(tkhd, 36, 0x00010000);
        WriteBE32(tkhd, 52, 0x00010000);
        WriteBE32(tkhd, 68, 0x40000000);
        var newTkhd = MakeFullBox("tkhd", 0, 2, tkhd);

        var mdhdData = new byte[20];
        WriteBE32(mdhdData, 8, timescale);
        WriteBE32(mdhdData, 12, (int)Math.Min(durationTs, int.MaxValue));
        WriteBE16(mdhdData, 16, 0x55c4);
        var newMdhd = MakeFullBox("mdhd", 0, 0, mdhdData);

        var nameBytes = System.Text.Encoding.ASCII.GetBytes("ChapterHandler\0");
        var hdlrData = new byte[20 + nameBytes.Length];
        Array.Copy(System.Text.Encoding.ASCII.GetBytes("text"), 0, hdlrData, 4, 4);
        Buffer.BlockCopy(nameBytes, 0, hdlrData, 20, nameBytes.Length);
        var newHdlr = MakeFullBox("hdlr", 0, 0, hdlrData);

        // size, 'text', 6 reserved bytes, data reference index 1 (the dref's one entry), then 43
        // bytes of text description left zero.
        var textSampleEntry = new byte[59];
        WriteBE32(textSampleEntry, 0, 59);
        Array.Copy(System.Text.Encoding.ASCII.GetBytes("text"), 0, textSampleEntry, 4, 4);
        WriteBE16(textSampleEntry, 14, 1);
        var entryCount = new byte[4];
        WriteBE32(entryCount, 0, 1);
        var stsd = MakeFullBox("stsd", 0, 0, Concat(entryCount, textSampleEntry));

        var stbl = BuildStbl(stsd, samples, durations, chunkOffset);

        byte[] newNmhd = MakeFullBox("nmhd", 0, 0, Array.Empty<byte>());
        byte[] dref = MakeFullBox("dref", 0, 0, Concat(new byte[] { 0, 0, 0, 1 },
            MakeFullBox("url ", 0, 1, Array.Empty<byte>())));
        var dinf = MakeBox("dinf", dref);
        var minfBoxes = Concat(newNmhd, dinf, stbl);
        var minf = MakeBox("minf", minfBoxes);

        var mdia = MakeBox("mdia", Concat(newMdhd, newHdlr, minf));
        return MakeBox("trak", Concat(newTkhd, mdia));
    }

    private static byte[] BuildStbl(
        byte[] stsd,
        List<byte[]> samples,
        List<long> durations,
        long chunkOffset)
    {
        // stts: per-sample duration
        var stts = new MemoryStream();
        // stts gets one entry per chapter, each covering a single sample.
        WriteBE32(stts, durations.Count);
        foreach (var d in durations)
        {
            WriteBE32(stts, 1);
            WriteBE32(stts, (int)Math.Min(d, int.MaxValue));
        }
        var sttsBox = MakeFullBox("stts", 0, 0, stts.ToArray());

        // stsc: one chunk with all N samples
        var stscData = new byte[16];
        WriteBE32(stscData, 0, 1);                // entry count
        WriteBE32(stscData, 4, 1);                // first chunk
        WriteBE32(stscData, 8, samples.Count);    // samples per chunk
        WriteBE32(stscData, 12, 1);               // sample description index
        var stscBox = MakeFullBox("stsc", 0, 0, stscData);

        // stsz
        var stsz = new MemoryStream();
        WriteBE32(stsz, 0);                       // default size (variable)
        WriteBE32(stsz, samples.Count);
        foreach (var s in samples)
            WriteBE32(stsz, s.Length);
        var stszBox = MakeFullBox("stsz", 0, 0, stsz.ToArray());

        // stco or co64
        byte[] chunkBox;
        // The chunk offset needs co64 once it no longer fits in 32 bits. stco would otherwise
        // truncate it.
        if (chunkOffset > uint.MaxValue)
        {
            var data = new byte[12];
            WriteBE32(data, 0, 1);
            WriteBE64(data, 4, chunkOffset);
            chunkBox = MakeFullBox("co64", 0, 0, data);
        }
        else
        {
            var data = new byte[8];
            WriteBE32(data, 0, 1);
            WriteBE32(data, 4, (int)chunkOffset);
            chunkBox = MakeFullBox("stco", 0, 0, data);
        }

        return MakeBox("stbl", Concat(stsd, sttsBox, stscBox, stszBox, chunkBox));
    }

    private static byte[] EnsureTrefChap(byte[] trakData, int chapTrackId)
    {
        // A tref with the chap reference is inserted right after tkhd. An existing tref is
        // replaced by one that keeps its other references and adds the ID to its chap.
        var boxes = ParseBoxes(trakData, 8);
        var oldRefs = boxes.Where(b => b.Type == "tref").SelectMany(b => ParseBoxes(b.Data, 8)).ToList();
        var oldChapIds = oldRefs.Where(r => r.Type == "chap").SelectMany(r => r.Data.Skip(8)).ToArray();

        // BitConverter gives host byte order, and reversing it yields the big-endian ID on
        // little-endian hosts.
        var bin = BitConverter.GetBytes(chapTrackId);
        var chap = MakeBox("chap", Concat(oldChapIds, bin.Reverse().ToArray()));
        var tref = MakeBox("tref", Concat(oldRefs.Where(r => r.Type != "chap").SelectMany(r => r.Data).ToArray(), chap));

        var outBytes = new List<byte>();
        // The other children are copied unchanged and in their original order. MakeBox then
        // recomputes the trak size for the added tref.
        foreach (var b in boxes)
        {
            if (b.Type == "tref")
                continue;
            outBytes.AddRange(b.Data);
            if (b.Type == "tkhd")
                outBytes.AddRange(tref); // place tref right after tkhd
        }
        return MakeBox("trak", outBytes.ToArray());
    }

    // ---------- low-level parsing ----------

    private record BoxInfo(string Type, byte[] Data);

    private static List<BoxInfo> ParseBoxes(byte[] data, int start)
    {
        var list = new List<BoxInfo>();
        int p = start;
        while (p + 8 <= data.Length)
        {
            int size = ReadBE32(data, p);
            // Parsing stops at the first child whose size is below 8 (including largesize and
            // to-end forms) or that runs past the buffer. Later children are then not returned.
            if (size < 8 || p + size > data.Length) break;
            var type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
            var box = new byte[size];
            Buffer.BlockCopy(data, p, box, 0, size);
            list.Add(new BoxInfo(type, box));
            p += size;
        }
        return list;
    }

    // tkhd version 0 holds track_ID at 20, version 1 at 28.
    private static int GetTrackId(byte[] trakData)
    {
        var tkhd = ParseBoxes(trakData, 8).First(b => b.Type == "tkhd").Data;
        return ReadBE32(tkhd, tkhd[8] == 0 ? 20 : 28);
    }

    private static string? GetHandler(byte[] trakData)
    {
        var trakBoxes = ParseBoxes(trakData, 8);
        foreach (var b in trakBoxes)
        {
            if (b.Type == "mdia")
            {
                var mdiaKids = ParseBoxes(b.Data, 8);
                foreach (var k in mdiaKids)
                {
                    if (k.Type == "hdlr" && k.Data.Length >= 20)
                    {
                        return System.Text.Encoding.ASCII.GetString(k.Data, 16, 4);
                    }
                }
            }
        }
        return null;
    }

    private static (int timescale, long duration) ParseMvhd(byte[] data)
    {
        // In version 0 of mvhd the timescale is at 20 and the duration at 24. In version 1 the
        // creation and modification times take 8 bytes each, moving them to 28 and 32.
        if (data[8] == 0)
            return (ReadBE32(data, 20), ReadBE32(data, 24));
        return (ReadBE32(data, 28), ReadBE64(data, 32));
    }

    private static (long mdatOffset, long mdatSize, int mdatHeaderSize, long moovOffset, byte[]? moovData)
        ParseTopLevel(FileStream fs)
    {
        long mdatOffset = -1, mdatSize = 0;
        long moovOffset = -1;
        int mdatHeaderSize = 8;
        byte[]? moovData = null;

        fs.Seek(0, SeekOrigin.Begin);
        long pos = 0;
        var header = new byte[8];
        while (pos < fs.Length)
        {
            fs.Seek(pos, SeekOrigin.Begin);
            try
            {
                fs.ReadExactly(header, 0, 8);
            }
            catch (EndOfStreamException)
            {
                break;
            }

            // The uint cast keeps sizes from 2^31 to 2^32-1 positive.
            long size = (uint)ReadBE32(header, 0);
            var type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            int headerLen = 8;

            // A size of 1 means a 64-bit largesize follows the type, making the header 16 bytes.
            if (size == 1)
            {
                var largeSize = new byte[8];
                fs.ReadExactly(largeSize, 0, 8);
                size = ReadBE64(largeSize, 0);
                headerLen = 16;
            }

            if (type == "mdat")
            {
                mdatOffset = pos;
                mdatSize = size;
                mdatHeaderSize = headerLen;
            }
            if (type == "moov")
            {
                moovOffset = pos;
                if (size > int.MaxValue)
                    throw new InvalidOperationException("moov atom larger than 2 GB is not supported");
                // The buffer includes the moov header, which is why callers parse children
                // starting at 8.
                moovData = new byte[size];
                fs.Seek(pos, SeekOrigin.Begin);
                fs.ReadExactly(moovData, 0, (int)size);
            }

            // A size of 0 means the box extends to end of file, so nothing follows it.
            if (size == 0) break;
            pos += size;
        }

        return (mdatOffset, mdatSize, mdatHeaderSize, moovOffset, moovData);
    }

    // ---------- helpers ----------

    private static int ReadBE32(byte[] data, int offset) =>
        (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

    private static long ReadBE64(byte[] data, int offset) =>
        ((long)ReadBE32(data, offset) << 32) | (uint)ReadBE32(data, offset + 4);

    private static void WriteBE32(byte[] buf, int offset, int value)
    {
        buf[offset] = (byte)(value >> 24);
        buf[offset + 1] = (byte)(value >> 16);
        buf[offset + 2] = (byte)(value >> 8);
        buf[offset + 3] = (byte)value;
    }

    private static void WriteBE16(byte[] buf, int offset, int value)
    {
        buf[offset] = (byte)(value >> 8);
        buf[offset + 1] = (byte)value;
    }

    private static void WriteBE32(Stream s, int value)
    {
        s.WriteByte((byte)(value >> 24));
        s.WriteByte((byte)(value >> 16));
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)value);
    }

    private static void WriteBE32(FileStream fs, int value)
    {
        Span<byte> buf = stackalloc byte[4];
        buf[0] = (byte)(value >> 24);
        buf[1] = (byte)(value >> 16);
        buf[2] = (byte)(value >> 8);
        buf[3] = (byte)value;
        fs.Write(buf);
    }

    private static void WriteBE64(byte[] buf, int offset, long value)
    {
        buf[offset] = (byte)(value >> 56);
        buf[offset + 1] = (byte)(value >> 48);
        buf[offset + 2] = (byte)(value >> 40);
        buf[offset + 3] = (byte)(value >> 32);
        buf[offset + 4] = (byte)(value >> 24);
        buf[offset + 5] = (byte)(value >> 16);
        buf[offset + 6] = (byte)(value >> 8);
        buf[offset + 7] = (byte)value;
    }

    private static void WriteBE64(FileStream fs, long value)
    {
        Span<byte> buf = stackalloc byte[8];
        buf[0] = (byte)(value >> 56);
        buf[1] = (byte)(value >> 48);
        buf[2] = (byte)(value >> 40);
        buf[3] = (byte)(value >> 32);
        buf[4] = (byte)(value >> 24);
        buf[5] = (byte)(value >> 16);
        buf[6] = (byte)(value >> 8);
        buf[7] = (byte)value;
        fs.Write(buf);
    }

    private static byte[] MakeBox(string type, byte[] body)
    {
        var buf = new byte[8 + body.Length];
        // The size field counts the 8-byte header plus the body.
        WriteBE32(buf, 0, 8 + body.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
        Buffer.BlockCopy(body, 0, buf, 8, body.Length);
        return buf;
    }

    private static byte[] MakeFullBox(string type, int version, int flags, byte[] body)
    {
        var buf = new byte[4 + body.Length];
        // The version occupies the top byte, and the flags take the low 24 bits.
        WriteBE32(buf, 0, (version << 24) | flags);
        Buffer.BlockCopy(body, 0, buf, 4, body.Length);
        return MakeBox(type, buf);
    }

    private static byte[] Concat(params byte[][] arrays)
    {
        // Null arrays are skipped in both the length total and the copy.
        var total = arrays.Where(a => a is not null).Sum(a => a.Length);
        var buf = new byte[total];
        int p = 0;
        foreach (var a in arrays)
        {
            if (a is null) continue;
            Buffer.BlockCopy(a, 0, buf, p, a.Length);
            p += a.Length;
        }
        return buf;
    }
}
