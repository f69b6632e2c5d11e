namespace VideoForge.Services;

/// <summary>
/// Writes chapter markers into an MP4 file using a QuickTime text track.
/// Uses a pure .NET implementation — no external dependencies.
/// </summary>
public static class Mp4ChapterWriter
{
    /// <summary>
    /// Only the extension is checked, case-insensitively, so "Clip.MOV" passes; the file contents
    /// are not inspected.
    /// </summary>
    public static bool IsSupported(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext is ".mp4" or ".m4v" or ".m4a" or ".mov";
    }

    /// <summary>
    /// Writes chapters into an MP4 file by adding a QuickTime chapter text track.
    /// </summary>
    public static void WriteChapters(string filePath, IReadOnlyList<Models.ChapterInfo> chapters)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        
        // Parse top-level boxes
        var (mdatStart, mdatSize, mdatHeaderSize, moovStart, moovData) = ParseTopLevel(fs);
        if (moovData == null || moovStart < 0)
            throw new InvalidOperationException("moov atom not found");
        // The chapter payload goes where moov starts and is counted as the tail of mdat, so mdat
        // must end exactly there (a fast-start file has moov first); refuse before writing.
        if (mdatStart < 0 || mdatStart + mdatSize != moovStart)
            throw new InvalidOperationException("moov atom must directly follow mdat");

        // Parse moov sub-boxes
        var moovBoxes = ParseBoxes(moovData, 8); // skip 'moov' + size

        // Get timescale and duration from mvhd
        var mvhdBox = moovBoxes.First(b => b.Type == "mvhd").Data;
        // A new chapter track uses this movie timescale in its mdhd, so its sample durations in
        // ticks must use the same timescale; a reused one scales them to its own.
        var (timescale, durationTs) = ParseMvhd(mvhdBox);

        // Find the existing chapter track if any: a text track that a tref.chap points to.
        // Other text tracks are subtitles and stay as they are.
        var chapRefIds = moovBoxes.Where(b => b.Type == "trak").SelectMany(b => ParseBoxes(b.Data, 8).Where(t => t.Type == "tref"))
            .SelectMany(t => ParseBoxes(t.Data, 8).Where(r => r.Type == "chap"))
            .SelectMany(r => Enumerable.Range(0, (r.Data.Length - 8) / 4).Select(i => ReadBE32(r.Data, 8 + 4 * i))).ToHashSet();
        var existingTextTrak = moovBoxes.FirstOrDefault(b =>
            b.Type == "trak" && GetHandler(b.Data) == "text" && chapRefIds.Contains(GetTrackId(b.Data)));

        // Build chapter samples
        // Each sample: [2-byte len][UTF-8 title]
        var sampleEntries = new List<byte[]>();
        // Samples are laid end to end from 0, so a first chapter later than 0 gets an untitled
        // sample before it. Sample i and duration i describe sortedChapters[i].
        var sortedChapters = chapters.OrderBy(c => c.Time).ToList();
        if (sortedChapters.Count > 0 && sortedChapters[0].Time > TimeSpan.Zero)
            sortedChapters.Insert(0, new Models.ChapterInfo());
        foreach (var ch in sortedChapters)
        {
            var titleBytes = System.Text.Encoding.UTF8.GetBytes(ch.Name);
            var sample = new byte[2 + titleBytes.Length];
            // The title length is stored as a 16-bit big-endian prefix ahead of the UTF-8 bytes. A
            // 5-byte title gives 00 05.
            sample[0] = (byte)(titleBytes.Length >> 8);
            sample[1] = (byte)(titleBytes.Length & 0xFF);
            Buffer.BlockCopy(titleBytes, 0, sample, 2, titleBytes.Length);
            sampleEntries.Add(sample);
        }

        // Build the chapter sample payload, written where the old moov starts
        var chapterMdatPayload = sampleEntries.SelectMany(s => s).ToArray();
        // The payload is written at the old moov offset, so that absolute position is the single
        // chunk offset recorded in stco or co64.
        var chapterChunkOffset = moovStart;

        // Build durations list
        var sampleDurations = new List<long>();
        for (int i = 0; i < sortedChapters.Count; i++)
        {
            // Converts milliseconds to media ticks. With a timescale of 600, a chapter at 90 s
            // starts at 90000 * 600 / 1000 = 54000.
            long sStart = (long)(sortedChapters[i].Time.TotalMilliseconds * timescale / 1000.0);
            // Each chapter lasts until the next one starts, and the last one runs to the movie
            // duration. Two chapters at the same time give a zero-length sample.
            long sEnd = i + 1 < sortedChapters.Count
                ? (long)(sortedChapters[i + 1].Time.TotalMilliseconds * timescale / 1000.0)
                : durationTs;
            sampleDurations.Add(sEnd - sStart);
        }

        // Build chapter trak box, reusing the existing chapter track if present. A new one takes
        // the next free track id, and mvhd's next_track_ID (its last field) moves past it.
        var chapTrackId = moovBoxes.Where(b => b.Type == "trak").Max(b => GetTrackId(b.Data)) + 1;
        if (existingTextTrak == null)
            WriteBE32(mvhdBox, mvhdBox.Length - 4, chapTrackId + 1);
        var chapterTrakData = existingTextTrak != null
            ? BuildChapTrakFromExisting(existingTextTrak.Data, timescale, sampleEntries, sampleDurations, chapterChunkOffset)
            : BuildNewChapTrak(chapTrackId, timescale, durationTs, sampleEntries, sampleDurations, chapterChunkOffset);

        // Rebuild moov with trak replaced (or added)
        var newMoovChildren = new List<byte>();
        foreach (var box in moovBoxes)
        {
            // Only the chapter track found above is dropped; subtitle text tracks stay.
            if (box == existingTextTrak)
                continue; // skip old chapter track, we add our own
            // udta keeps the file's tags; only a chpl chapter list inside it is dropped.
            if (box.Type == "udta")
            {
                newMoovChildren.AddRange(MakeBox("udta", ParseBoxes(box.Data, 8).Where(b => b.Type != "chpl").SelectMany(b => b.Data).ToArray()));
                continue;
            }
            if (box.Type != "trak")
            {
                newMoovChildren.AddRange(box.Data);
                continue;
            }
            // For audio/video tracks, add a tref.chap reference to our new track
            if (existingTextTrak == null && box.Type == "trak")
            {
                // A tref.chap is added only when no chapter track existed. With a replaced chapter
                // track, the audio and video tracks are kept byte for byte.
                var handler = GetHandler(box.Data);
                if (handler is "vide" or "soun")
                {
                    var modBox = EnsureTrefChap(box.Data, chapTrackId);
                    newMoovChildren.AddRange(modBox);
                    continue;
                }
            }
            newMoovChildren.AddRange(box.Data);
        }
        // Append the new chapter trak
        newMoovChildren.AddRange(chapterTrakData);

        // MakeBox writes a 32-bit size, so the rebuilt moov never gets a largesize header.
        var newMoovBody = newMoovChildren.ToArray();
        var newMoovData = MakeBox("moov", newMoovBody);

        // New mdat size including the chapter payload
        var newMdatSize = mdatSize + chapterMdatPayload.Length;

        // Update the mdat size in its header
        if (mdatHeaderSize == 16)
        {
            // Extended mdat — size at offset +8, 8 bytes
            fs.Seek(mdatStart + 8, SeekOrigin.Begin);
            // A 16-byte mdat header holds a 64-bit largesize after the type field.
            WriteBE64(fs, newMdatSize);
        }
        else
        {
            // Normal mdat — size at offset +0, 4 bytes
            if (newMdatSize > 0xFFFFFFFF)
                throw new InvalidOperationException(
                    "mdat would exceed 4 GB but original uses 32-bit size; " +
                    "promoting header to largesize is not supported");
            fs.Seek(mdatStart, SeekOrigin.Begin);
            // Sizes between 2^31 and 2^32-1 are still written correctly. The cast keeps the low 32
            // bits, which read back as an unsigned size.
            WriteBE32(fs, (int)newMdatSize);
        }

        // Seek to the old moov and write chapter payload + new moov, then the boxes that
        // followed the old moov (free, uuid, meta), which hold no sample data
        fs.Seek(moovStart + moovData.Length, SeekOrigin.Begin);
        var tail = new byte[fs.Length - fs.Position];
        fs.ReadExactly(tail);
        fs.Seek(moovStart, SeekOrigin.Begin);
        // The payload must come first so that it sits exactly at moovStart, the chunk offset
        // already baked into the sample table.
        fs.Write(chapterMdatPayload);
        fs.Write(newMoovData);
        fs.Write(tail);
        // The new moov can be shorter than the old one, so trailing bytes are cut off.
        fs.SetLength(fs.Position); // truncate any leftover
    }

    // ── Trak builders ──────────────────────────────────────────────

    private static byte[] BuildChapTrakFromExisting(
        byte[] oldTrak,
        int movieTimescale,
        List<byte[]> samples,
        List<long> durations,
        long chunkOffset)
    {
        // Reuse track id, duration, timescale, dinf and stsd from the old trak
        var oldBoxes = ParseBoxes(oldTrak, 8);
        var oldTkhd = oldBoxes.First(b => b.Type == "tkhd").Data;
        // A full box keeps its version byte right after the 8-byte size and type.
        var tkhdVersion = oldTkhd[8];
        int trackId;
        long trackDuration;
        if (tkhdVersion == 0)
        {
            // In version 0, track_ID follows the 4-byte creation and modification times (20), and
            // duration follows a 4-byte reserved field (28). In version 1 those times are 8 bytes
            // each, giving 28 and 36.
            trackId = ReadBE32(oldTkhd, 20);
            trackDuration = ReadBE32(oldTkhd, 28);
        }
        else
        {
            trackId = ReadBE32(oldTkhd, 28);
            trackDuration = ReadBE64(oldTkhd, 36);
        }
        // A zero or negative id falls back to 3.
        if (trackId <= 0) trackId = 3;

        var oldMdia = ParseBoxes(oldBoxes.First(b => b.Type == "mdia").Data, 8);
        var oldMdhd = oldMdia.First(b => b.Type == "mdhd").Data;
        var oldMinf = ParseBoxes(oldMdia.First(b => b.Type == "minf").Data, 8);
        var dinfBox = oldMinf.First(b => b.Type == "dinf").Data;
        var oldStbl = ParseBoxes(oldMinf.First(b => b.Type == "stbl").Data, 8);
        var oldStsd = oldStbl.First(b => b.Type == "stsd").Data;
        // The mdhd timescale is at 20 in version 0 and at 28 in version 1, after the creation and
        // modification times.
        int oldTs = oldMdhd[8] == 0 ? ReadBE32(oldMdhd, 20) : ReadBE32(oldMdhd, 28);
        // The durations come in movie ticks; under the kept media timescale (say 1000 against a
        // movie's 600) they are scaled to it.
        durations = durations.Select(d => d * oldTs / movieTimescale).ToList();

        // Build tkhd
        var tkhdBody = new byte[80]; // v0 body minus fullbox hdr
        // Body offsets exclude the version and flags word: times 0 and 4, track_ID 8, reserved 12,
        // duration 16, matrix 36 to 71, width and height 72 and 76.
        WriteBE32(tkhdBody, 8, trackId); // track_ID after creation/mod times
        WriteBE32(tkhdBody, 16, (int)Math.Min(trackDuration, int.MaxValue));
        WriteBE32(tkhdBody, 36, 0x00010000); // matrix a=1.0
        WriteBE32(tkhdBody, 52, 0x00010000); // matrix d=1.0
        WriteBE32(tkhdBody, 68, 0x40000000); // matrix w=1.0

        // Flags 2 mark the track as in the movie but not enabled.
        var tkhd = MakeFullBox("tkhd", 0, 2, tkhdBody);

        // Build mdhd from old
        var mdhdBody = new byte[20]; // v0: 20 bytes
        WriteBE32(mdhdBody, 8, oldTs);
        WriteBE32(mdhdBody, 12, (int)Math.Min(trackDuration * oldTs / movieTimescale, int.MaxValue));
        // "und" is packed as three 5-bit letters minus 0x60: (21<<10)|(14<<5)|4 = 0x55C4.
        WriteBE16(mdhdBody, 16, 0x55C4); // language = 'und'
        var mdhd = MakeFullBox("mdhd", 0, 0, mdhdBody);

        // Build hdlr
        var hdlrBody = new byte[20 + "ChapterHandler\0".Length];
        // The hdlr body is pre_defined (0), handler_type (4), 12 reserved bytes, then a
        // null-terminated name at 20. GetHandler reads the type back at offset 16 of the whole
        // box.
        Array.Copy(System.Text.Encoding.ASCII.GetBytes("text"), 0, hdlrBody, 4, 4);
        Buffer.BlockCopy(
            System.Text.Encoding.ASCII.GetBytes("ChapterHandler\0"), 0,
            hdlrBody, 20, "ChapterHandler\0".Length);
        var hdlr = MakeFullBox("hdlr", 0, 0, hdlrBody);

        // Build stbl with sample durations
        var stbl = BuildStbl(oldStsd, samples, durations, chunkOffset);

        // Build nmhd for text tracks
        var nmhd = MakeFullBox("nmhd", 0, 0, Array.Empty<byte>());

        // Package minf = nmhd + dinf + stbl
        var minf = MakeBox("minf", Concat(nmhd, dinfBox, stbl));

        // Package mdia = mdhd + hdlr + minf
        var mdia = MakeBox("mdia", Concat(mdhd, hdlr, minf));

        // Package trak = tkhd + mdia
        return MakeBox("trak", Concat(tkhd, mdia));
    }

    private static byte[] BuildNewChapTrak(
        int trackId,
        int timescale,
        long durationTs,
        List<byte[]> sampleEntries,
        List<long> sampleDurations,
        long chapterChunkOffset)
    {
        // tkhd (version 0)
        var tkhdBody = new byte[80]; // after fullbox header
        WriteBE32(tkhdBody, 8, trackId);
        WriteBE32(tkhdBody, 16, (int)Math.Min(durationTs, int.MaxValue));
        // matrix (identity)
        WriteBE32(tkhdBody, 36, 0x00010000);
        WriteBE32(tkhdBody, 52, 0x00010000);
        WriteBE32(tkhdBody, 68, 0x40000000);
        var tkhd = MakeFullBox("tkhd", 0, 2, tkhdBody);

        // mdhd (version 0)
        var mdhdBody = new byte[20];
        WriteBE32(mdhdBody, 8, timescale);
        WriteBE32(mdhdBody, 12, (int)Math.Min(durationTs, int.MaxValue));
        WriteBE16(mdhdBody, 16, 0x55C4); // undetermined
        var mdhd = MakeFullBox("mdhd", 0, 0, mdhdBody);

        // hdlr
        var handlerName = System.Text.Encoding.ASCII.GetBytes("ChapterHandler\0");
        var hdlrBody = new byte[20 + handlerName.Length];
        Array.Copy(System.Text.Encoding.ASCII.GetBytes("text"), 0, hdlrBody, 4, 4);
        Buffer.BlockCopy(handlerName, 0, hdlrBody, 20, handlerName.Length);
        var hdlr = MakeFullBox("hdlr", 0, 0, hdlrBody);

        // stsd with chapter sample entry description inside
        var chapDesc = new byte[59]; // 4 (size) + 4 (type='text') + 6 (reserved) + 2 (data ref index) + 43 (desc)
        // The entry's own size field must match the array length. The data reference index 1
        // points at the dref's one entry; the text description's fields are left zero.
        WriteBE32(chapDesc, 0, 59);
        Array.Copy(System.Text.Encoding.ASCII.GetBytes("text"), 0, chapDesc, 4, 4);
        WriteBE16(chapDesc, 14, 1);
        var stsdBody = new byte[4]; // entry count
        WriteBE32(stsdBody, 0, 1);
        var stsdFull = Concat(stsdBody, chapDesc);
        var stsd = MakeFullBox("stsd", 0, 0, stsdFull);
        var stbl = BuildStbl(stsd, sampleEntries, sampleDurations, chapterChunkOffset);

        // nmhd
        var nmhd = MakeFullBox("nmhd", 0, 0, Array.Empty<byte>());

        // dref + url
        var url = MakeFullBox("url ", 0, 1, Array.Empty<byte>());
        // The leading 1 is the dref entry count. Flags 1 on "url " mean the media is in this same
        // file.
        var drefBody = Concat(new byte[] { 0, 0, 0, 1 }, url);
        var dref = MakeFullBox("dref", 0, 0, drefBody);
        var dinf = MakeBox("dinf", dref);

        // minf = nmhd + dinf + stbl
        var minf = MakeBox("minf", Concat(nmhd, dinf, stbl));

        // mdia = mdhd + hdlr + minf
        var mdia = MakeBox("mdia", Concat(mdhd, hdlr, minf));

        // trak = tkhd + mdia
        return MakeBox("trak", Concat(tkhd, mdia));
    }

    private static byte[] BuildStbl(byte[] stsd, List<byte[]> samples, List<long> durations, long chunkOffset)
    { // stts
        var sttsBody = new MemoryStream();
        // There is one stts entry per chapter, each with a count of 1, because every chapter can
        // have a different duration.
        WriteBE32(sttsBody, durations.Count);
        foreach (var d in durations)
        {
            WriteBE32(sttsBody, 1);             // sample count
            WriteBE32(sttsBody, (int)Math.Min(d, int.MaxValue));
        }
        var stts = MakeFullBox("stts", 0, 0, sttsBody.ToArray());

        // stsc — all chapters in one chunk
        var stscBody = new byte[4 + 12];
        // A single chunk holds all samples, which matches the contiguous payload written at one
        // offset.
        WriteBE32(stscBody, 0, 1);       // entry count
        WriteBE32(stscBody, 4, 1);       // first chunk
        WriteBE32(stscBody, 8, samples.Count); // samples per chunk
        WriteBE32(stscBody, 12, 1);      // sample description index
        var stsc = MakeFullBox("stsc", 0, 0, stscBody);

        // stsz — per-sample sizes
        var stszBody = new MemoryStream();
        // Sample size 0 means a per-sample size table follows.
        WriteBE32(stszBody, 0);          // sample size = 0 means variable
        WriteBE32(stszBody, samples.Count);
        foreach (var samp in samples)
            WriteBE32(stszBody, samp.Length);
        var stsz = MakeFullBox("stsz", 0, 0, stszBody.ToArray());

        // stco / co64
        byte[] stco;
        // Offsets that do not fit in 32 bits need co64 instead of stco.
        if (chunkOffset > 0xFFFFFFFF)
        {
            var co = new byte[4 + 8];
            WriteBE32(co, 0, 1); // entry count
            WriteBE64(co, 4, chunkOffset);
            stco = MakeFullBox("co64", 0, 0, co);
        }
        else
        {
            var co = new byte[4 + 4];
            WriteBE32(co, 0, 1);
            WriteBE32(co, 4, (int)chunkOffset);
            stco = MakeFullBox("stco", 0, 0, co);
        }

        return MakeBox("stbl", Concat(stsd, stts, stsc, stsz, stco));
    }

    // ── tref helper for source tracks ──────────────────────────────

    private static byte[] EnsureTrefChap(byte[] trakData, int chapTrackId)
    {
        var trakBoxes = ParseBoxes(trakData, 8);
        // An existing tref keeps its references (a timecode's tmcd, say); a chap among them gets
        // the new id added.
        var oldRefs = trakBoxes.Where(b => b.Type == "tref").SelectMany(b => ParseBoxes(b.Data, 8)).ToList();
        var oldChapIds = oldRefs.Where(r => r.Type == "chap").SelectMany(r => r.Data.Skip(8)).ToArray();

        // Build tref box containing chap reference
        var chapRef = MakeBox("chap", Concat(oldChapIds, BitConverter.GetBytes(chapTrackId).Reverse().ToArray()));
        // chapRef holds the track id big-endian: reversing BitConverter's bytes gives that order
        // on a little-endian host.
        var tref = MakeBox("tref", Concat(oldRefs.Where(r => r.Type != "chap").SelectMany(r => r.Data).ToArray(), chapRef));

        // Insert tref after tkhd
        var newOut = new List<byte>();
        // tref is inserted directly after tkhd, in place of an old one. All other children keep
        // their order.
        foreach (var box in trakBoxes)
        {
            if (box.Type == "tref")
                continue;
            newOut.AddRange(box.Data);
            if (box.Type == "tkhd")
                newOut.AddRange(tref);
        }
        return MakeBox("trak", newOut.ToArray());
    }

    // ── Parsing helpers ────────────────────────────────────────────

    private record BoxInfo(string Type, byte[] Data);

    private static List<BoxInfo> ParseBoxes(byte[] data, int start)
    {
        var result = new List<BoxInfo>();
        int pos = start;
        while (pos + 8 <= data.Length)
        {
            // Parsing stops at the first size below 8 or past the end. This includes size 0, size
            // 1 (largesize) and sizes with the high bit set, which read as negative.
            int size = ReadBE32(data, pos);
            if (size < 8 || pos + size > data.Length)
                break;
            string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
            var box = new byte[size];
            Buffer.BlockCopy(data, pos, box, 0, size);
            result.Add(new BoxInfo(type, box));
            pos += size;
        }
        return result;
    }

    /// <summary>tkhd's track_ID is at 20 in version 0 and at 28 in version 1.</summary>
    private static int GetTrackId(byte[] trakData)
    {
        var tkhd = ParseBoxes(trakData, 8).First(t => t.Type == "tkhd").Data;
        return ReadBE32(tkhd, tkhd[8] == 0 ? 20 : 28);
    }

    private static string? GetHandler(byte[] trakData)
    {
        // Only the first hdlr inside mdia counts. Tracks without one return null and match neither
        // "text", "vide" nor "soun".
        foreach (var b in ParseBoxes(trakData, 8))
        {
            if (b.Type == "mdia")
            {
                foreach (var mb in ParseBoxes(b.Data, 8))
                    if (mb.Type == "hdlr" && mb.Data.Length >= 20)
                        return System.Text.Encoding.ASCII.GetString(mb.Data, 16, 4);
            }
        }
        return null;
    }

    private static (int timescale, long duration) ParseMvhd(byte[] data)
    {
        // mvhd version 0: version(1) + flags(3) + crtime(4) + mtime(4) + timescale(4) + duration(4)
        if (data[8] == 0)
            return (ReadBE32(data, 20), ReadBE32(data, 24));
        // In version 1, the timescale sits after 8-byte creation and modification times, and the
        // duration is 64-bit.
        return (ReadBE32(data, 28), ReadBE64(data, 32));
    }

    private static (long mdatStart, long mdatSize, int mdatHeaderSize, long moovStart, byte[]? moovData) ParseTopLevel(
        FileStream fs)
    {
        long mdatStart = -1;
        long mdatSize = 0;
        long moovStart = -1;
        int mdatHeaderSize = 8;
        byte[]? moovData = null;
        fs.Seek(0, SeekOrigin.Begin);
        long pos = 0;
        var header = new byte[8];

        while (pos < fs.Length)
        {
            fs.Seek(pos, SeekOrigin.Begin);
            try { fs.ReadExactly(header, 0, 8); }
            catch (EndOfStreamException) { break; }

            // The size is read as unsigned so that values of 2^31 and above do not turn negative.
            long rawSize = (uint)ReadBE32(header, 0);
            string type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            int headerSize = 8;

            // Size 1 means a 64-bit largesize follows the type, making the header 16 bytes.
            if (rawSize == 1)
            {
                var largeSize = new byte[8];
                fs.ReadExactly(largeSize, 0, 8);
                rawSize = ReadBE64(largeSize, 0);
                headerSize = 16;
            }

            // If there are several mdat boxes, the last one wins.
            if (type == "mdat")
            {
                mdatStart = pos;
                mdatSize = rawSize;
                mdatHeaderSize = headerSize;
            }
            if (type == "moov")
            {
                moovStart = pos;
                if (rawSize > int.MaxValue)
                    throw new InvalidOperationException("moov atom larger than 2 GB is not supported");
                moovData = new byte[(int)rawSize];
                // moovData keeps the box header, which is why its children are parsed from offset
                // 8.
                fs.Seek(pos, SeekOrigin.Begin);
                fs.ReadExactly(moovData, 0, (int)rawSize);
            }

            // Size 0 means the box runs to the end of the file, so nothing follows it.
            if (rawSize == 0)
                break;
            pos += rawSize;
        }

        return (mdatStart, mdatSize, mdatHeaderSize, moovStart, moovData);
    }

    // ── Bit manipulation ───────────────────────────────────────────

    private static int ReadBE32(byte[] data, int offset) =>
        (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    /// <summary>
    /// The low word is cast to uint so that its sign bit does not spill into the high 32 bits.
    /// </summary>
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
        WriteBE32(buf, 0, 8 + body.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
        Buffer.BlockCopy(body, 0, buf, 8, body.Length);
        return buf;
    }

    /// <summary>
    /// The version goes in the top byte and the flags in the low 24 bits of the first body word.
    /// </summary>
    private static byte[] MakeFullBox(string type, int version, int flags, byte[] body)
    {
        var inner = new byte[4 + body.Length];
        WriteBE32(inner, 0, (version << 24) | flags);
        Buffer.BlockCopy(body, 0, inner, 4, body.Length);
        return MakeBox(type, inner);
    }

    /// <summary>
    /// Null arrays are skipped, not copied.
    /// </summary>
    private static byte[] Concat(params byte[]?[] arrays)
    {
        var total = arrays.Where(a => a != null).Sum(a => a!.Length);
        var result = new byte[total];
        int offset = 0;
        foreach (var a in arrays)
        {
            if (a == null) continue;
            Buffer.BlockCopy(a, 0, result, offset, a.Length);
            offset += a.Length;
        }
        return result;
    }
}
