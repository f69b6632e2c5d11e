/*
 * Holds the English UI text and the lookup that the rest of the program uses to get its visible
 * strings. Lang keeps a current language code and a nested table that maps a language code to a
 * key and then to a text. Get reads the current language first, then English, and then returns the
 * key itself, so a lookup for a missing key still gives a string. SetLanguage changes the code and
 * then asks LangProvider to refresh, so bound controls re-read their text. The formatting overload
 * and RotationNotice both go through Get, so they follow the same fallback order.
 */
using System.Collections.Generic;

namespace VideoForge
{
    public static partial class Lang
    {
        /// <summary>
        /// Language code that Get reads first; it starts as "en", and from outside this class it
        /// can be changed only through SetLanguage, which keeps it to a code that has a table in
        /// Strings.
        /// </summary>
        public static string Current { get; private set; } = "en";

        /// <summary>
        /// Switches the UI language without ever failing on an unknown code: an unknown code
        /// selects English instead, so SetLanguage("xx") leaves Current as "en".
        /// </summary>
        public static void SetLanguage(string lang)
        {
            // The code is checked against the table keys, so a null code makes
            // Dictionary.ContainsKey throw ArgumentNullException before Current or the UI is
            // touched.
            Current = Strings.ContainsKey(lang) ? lang : "en";
            // Raised only after Current is set, so bindings that re-read through LangProvider's
            // indexer already get text in the new language; raising it first would leave the old
            // text on screen until the next refresh.
            LangProvider.Instance.Refresh();
        }

        /// <summary>
        /// Does not throw for a missing key. The lookup order is the table for the current
        /// language, then the English table, and finally the key itself.
        /// </summary>
        public static string Get(string key)
        {
            // A missing language table and a missing key are handled alike, and the search moves
            // on; with Current set to "en", a missing key simply checks the English table a second
            // time.
            if (Strings.TryGetValue(Current, out var dict) &&
                dict.TryGetValue(key, out var val))
                return val;
            // Fallback to English
            if (Strings["en"].TryGetValue(key, out var en))
                return en;
            // Returning the key makes a missing text appear on screen as its key name instead of
            // breaking the UI, e.g. Get("NoSuchKey") yields "NoSuchKey".
            return key;
        }

        /// <summary>
        /// Looks up the pattern with the same fallback and then fills its placeholders with
        /// string.Format. For example, Get("MergeStatus", 3) gives "Merging 3 files...".
        /// Get("EncodingProgress", 12.345, a, b) formats the first value with F1, giving "12.3%"
        /// under a culture that uses a period as the decimal point. A pattern with a placeholder
        /// index beyond the number of arguments makes string.Format throw FormatException.
        /// </summary>
        public static string Get(string key, params object[] args) =>
            string.Format(Get(key), args);

        /// <summary>
        /// Turns the rotation advice for an output file into the message shown to the user. Each
        /// listed advice value maps to the text key of the same name, so the message follows the
        /// current language. Any other value yields null, which the caller can take to mean there
        /// is nothing to show.
        /// </summary>
        public static string? RotationNotice(VideoForge.Models.RotationOutputAdvice advice) => advice switch
        {
            VideoForge.Models.RotationOutputAdvice.WrittenAsMov => Get("RotationWrittenAsMov"),
            VideoForge.Models.RotationOutputAdvice.WrittenAsMovSubtitlesDropped => Get("RotationWrittenAsMovSubtitlesDropped"),
            VideoForge.Models.RotationOutputAdvice.MovNotPossible => Get("RotationMovNotPossible"),
            VideoForge.Models.RotationOutputAdvice.UnsafeContainer => Get("RotationUnsafeContainer"),
            _ => null,
        };

        /// <summary>
        /// Text table keyed first by language code and then by text key. In menu texts the
        /// underscore marks the WPF access key, so "_File" shows File with F as its Alt shortcut.
        /// Filter values use the file dialog format of alternating description and pattern parts
        /// split by |, with several patterns joined by ;. Numbered braces such as {0} are filled
        /// only when the text is read through the Get overload that takes arguments, and \n gives
        /// line breaks in message boxes. Get reads Strings["en"] directly, so the "en" entry has to
        /// stay.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Strings = new()
        {
            ["en"] = new()
            {
                // Menu
                ["MenuFile"] = "_File",
                ["MenuOpenFile"] = "_Open File...",
                ["MenuExit"] = "E_xit",
                ["MenuSettings"] = "_Settings",
                ["MenuLanguage"] = "_Language",
                ["MenuFfmpegPath"] = "_FFmpeg Path...",
                ["MenuMpcBePath"] = "_MPC-BE Path...",
                ["MenuDeleteSettings"] = "_Delete Settings and Exit...",
                ["MenuHelp"] = "_Help",
                ["MenuReadMe"] = "_ReadMe",
                ["MenuAbout"] = "_About...",

                // Tabs
                ["TabMerge"] = "Merge",
                ["TabExtract"] = "Extract",
                ["TabVolume"] = "Volume",
                ["TabEncode"] = "Encode",
                ["TabChapter"] = "Chapter",
                ["TabDemux"] = "Demux",
                ["TabMux"] = "Mux",

                // Common
                ["Browse"] = "Browse...",
                ["Execute"] = "Execute",
                ["Cancel"] = "Cancel",
                ["Ready"] = "Ready",
                ["Processing"] = "Processing...",
                ["Cancelled"] = "Cancelled",
                ["Error"] = "Error: {0}",
                ["OutputLabel"] = "Output:",
                ["OutputChange"] = "Change...",
                ["MultiFilePlaceholder"] = "Drag & drop video files here, or click Add Files",
                ["Original"] = "Original",
                ["InputGroup"] = "Input",
                ["Play"] = "Play",
                ["Ok"] = "OK",
                ["RotationWrittenAsMov"] = "This video carries rotation info, so it is written as MOV (MKV would play it sideways).",
                ["RotationMovNotPossible"] = "This video carries rotation info, but its codecs cannot be copied into MOV, so MKV is used (it may play sideways).",
                ["RotationWrittenAsMovSubtitlesDropped"] = "This video carries rotation info, so it is written as MOV. Its image-based subtitles cannot be stored in MOV and are left out.",
                ["RotationUnsafeContainer"] = "This video carries rotation info. MKV may play it sideways.",

                // About
                ["AboutTitle"] = "About VideoForge",
                ["AboutDescription"] = "All-in-one video processing tool.",
                ["AboutPoweredBy"] = "Powered by FFmpeg.",

                // File dialogs
                ["VideoFilter"] = "Video Files|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.m4v;*.ts;*.mts;*.vob",
                ["UnsupportedFormat"] = "This file format is not supported.",
                ["FolderNotSupported"] = "Folders cannot be loaded.",
                ["DropOneFileOnly"] = "Drag and drop only one file.",
                ["VideoFilterTitle"] = "Select Video File",
                ["OutputFilter"] = "MP4|*.mp4|MKV|*.mkv|MOV|*.mov|All Files|*.*",
                ["OutputFilterTitle"] = "Specify Output File",

                // Media info card
                ["MediaInfo"] = "Media Info",
                ["Video"] = "Video",
                ["Audio"] = "Audio",
                ["Mono"] = "Mono",
                ["Stereo"] = "Stereo",
                ["LoadingMediaInfo"] = "Loading media info...",

                // Merge tab
                ["AddFiles"] = "Add Files...",
                ["RemoveSelected"] = "Remove",
                ["MoveUp"] = "Up",
                ["MoveDown"] = "Down",
                ["ClearAll"] = "Clear All",
                ["MergeStatus"] = "Merging {0} files...",
                ["MergeComplete"] = "Merge complete!",
                ["MergeMixedFormat"] = "All files to merge must be the same format (extension). Please select files of the same format.",

                // Mux tab
                ["MuxVideoLabel"] = "Video",
                ["MuxAudioLabel"] = "Audio",
                ["MuxOutputFormatLabel"] = "Output Format:",
                ["MuxAudioFilter"] = "Audio Files|*.wav;*.flac;*.aac;*.m4a;*.mp3;*.aif;*.aiff;*.ogg;*.opus|All Files|*.*",
                ["MuxAudioFilterTitle"] = "Select Audio File",
                ["MuxStatus"] = "Muxing video and audio...",
                ["MuxComplete"] = "Mux complete!",
                ["MuxValidation"] = "Specify both video and audio files.",

                // Demux tab
                ["DemuxInputLabel"] = "Video",
                ["DemuxOutputFormatLabel"] = "Output Format:",
                ["DemuxFormatCopy"] = "Copy (original codec)",
                ["DemuxFormatWav"] = "WAV (PCM 16-bit)",
                ["DemuxStatus"] = "Extracting audio...",
                ["DemuxComplete"] = "Demux complete!",
                ["DemuxValidation"] = "Specify a video file with an audio track.",
                ["DemuxNoAudio"] = "This file has no audio track.",

                // Extract tab
                ["StartTime"] = "Start:",
                ["EndTime"] = "End:",
                ["SetCurrent"] = "Set Current",
                ["SetCurrentToStart"] = "Set current position to Start",
                ["SetCurrentToEnd"] = "Set current position to End",
                ["GetPosition"] = "Get Position",
                ["AutoDetect"] = "Auto-detect on pause",
                ["MpcBeGroup"] = "MPC-BE",
                ["MpcBeNotResponding"] = "MPC-BE not responding",
                ["AddRangeGroup"] = "Add Range",
                ["AddRange"] = "Add Range",
                ["ExtractionRanges"] = "Extraction Ranges",
                ["Remove"] = "Remove",
                ["Clear"] = "Clear",
                ["RangeHint"] = "Add ranges above, or leave empty to use Start/End fields directly",
                ["AddChaptersOption"] = "Add chapters at segment boundaries (MP4/MKV)",
                ["NoValidRanges"] = "No valid ranges. Add ranges or set Start/End times before extracting.",
                ["DetectingKeyframes"] = "Detecting keyframes...",
                ["Extracting"] = "Extracting ({0} - {1})...",
                ["ExtractComplete"] = "Extract complete!",

                // Volume tab
                ["AnalyzeFirst"] = "Analyze",
                ["AnalysisResults"] = "Analysis Results",
                ["Analyzing"] = "Analyzing...",
                ["AnalyzeComplete"] = "Analysis complete",
                ["VolumeProcessing"] = "Adjusting volume...",
                ["VolumeComplete"] = "Volume adjustment complete!",
                ["ProcessingSettings"] = "Processing Settings",
                ["TruePeakMode"] = "True Peak Mode",
                ["LufsMode"] = "LUFS Mode",
                ["TruePeakSlider"] = "True Peak:",
                ["LufsSlider"] = "LUFS:",
                ["AfterLabel"] = "After:",
                ["BeforeLabel"] = "Before:",
                ["LoudnessLabel"] = "Loudness:",
                ["LraLabel"] = "LRA:",

                // Encode tab
                ["VideoSettings"] = "Video Settings",
                ["Codec"] = "Codec:",
                ["Encoder"] = "Encoder:",
                ["Preset"] = "Preset:",
                ["Resolution"] = "Resolution:",
                ["FrameRate"] = "Frame Rate:",
                ["Bitrate"] = "Bitrate:",
                ["Threads"] = "Threads:",
                ["AudioSettings"] = "Audio Settings",
                ["AudioCodec"] = "Codec:",
                ["AudioBitrate"] = "Bitrate:",
                ["SampleRate"] = "Sample Rate:",
                ["BitDepth"] = "Bit Depth:",
                ["AudioModeCopy"] = "(Copy)",
                ["AudioModeLossy"] = "(Lossy)",
                ["AudioModeLossless"] = "(Lossless)",
                ["DetectingEncoders"] = "Detecting available encoders...",
                ["EncodersDetected"] = "Encoders detected: {0}",
                ["NoEncodersDetected"] = "No encoders detected",
                ["ReadyToEncode"] = "Set options and click Execute",
                ["Encoding"] = "Encoding...",
                ["EncodingProgress"] = "Encoding... {0:F1}%  [{1} / {2}]",
                ["EncodeComplete"] = "Encoding complete!",
                ["FfmpegError"] = "ffmpeg exited with error code {0}",
                ["PresetFastest"] = "Fastest",
                ["PresetStandard"] = "Standard",
                ["PresetBestQuality"] = "Best Quality",
                ["Deinterlace"] = "Deinterlace (bwdif)",
                ["RecoPrefix"] = "Recommended:",
                ["RecoCodec"] = "{0}",
                ["RecoBitrate"] = "{0} kbps",
                ["RecoDeinterlace"] = "Deinterlace ON",
                ["RecoHevcWhy"] = "older codec → HEVC for better compression",

                // Chapter edit tab
                ["AddChapter"] = "Add",
                ["LoadChapters"] = "Load TXT...",
                ["SaveChapters"] = "Save TXT...",
                ["ExtractChapters"] = "Extract from File",
                ["RemoveChapters"] = "Remove from File",
                ["ChapterWritten"] = "Done! {0} chapter(s) written successfully",
                ["ChapterExtracted"] = "{0} chapter(s) extracted",
                ["ChapterRemoved"] = "Chapters removed from file",
                ["RemoveChaptersConfirm"] = "Remove all chapters from this file?\nThis will modify the file directly.",
                ["RemoveChaptersConfirmTitle"] = "Confirm",
                ["NoChaptersFound"] = "No chapters found in file",
                ["ChapterNotSupported"] = "This format does not support chapters",
                ["ChaptersGroup"] = "Chapters",
                ["ChapterActionsGroup"] = "Chapter Actions",
                ["WriteChapters"] = "Write Chapters",
                ["Delete"] = "Delete",
                ["TimeHeader"] = "Time",
                ["NameHeader"] = "Name",

                // Chain output
                ["ChainOutput"] = "Chain Output",
                ["ChainOutputTooltip"] = "When enabled, output from each tab is automatically set as input for other tabs",

                // FFmpeg path
                ["FfmpegPathTitle"] = "FFmpeg Path",
                ["FfmpegPathMessage"] = "Current: {0}\n\nYes: Browse for folder containing ffmpeg.exe\nNo: Use system PATH\nCancel: Keep current setting",
                ["FfmpegSystemPath"] = "system PATH",
                ["FfmpegFolderInvalid"] = "ffmpeg.exe and ffprobe.exe were not found in this folder:\n{0}\n\nThe setting was not changed. Choose another folder.",
                ["FfmpegNotOnPath"] = "FFmpeg was not found on the system PATH.\n\nThe setting was not changed.",
                ["FfmpegNotFoundTitle"] = "FFmpeg Not Found",
                ["FfmpegNotFoundMessage"] = "FFmpeg (ffmpeg.exe and ffprobe.exe) could not be found.\nLooked in: {0}\n\nVideoForge uses FFmpeg for all processing. Install it with FFmpeg Manager, or specify the folder containing ffmpeg.exe.\n\nYes: Browse for the folder now\nNo: Later (Settings > FFmpeg Path)",

                // Settings
                ["DeleteSettingsTitle"] = "Delete Settings",
                ["DeleteSettingsFailed"] = "Some files could not be deleted:\n{0}\n\n{1}\n\nVideoForge will exit without saving. Delete the folder manually, or run this again.",
                ["DeleteSettingsMessage"] = "The following folder will be deleted, and VideoForge will exit without saving:\n\n{0}\n\nRun this before deleting the VideoForge folder so that nothing is left on this PC.",
                ["StopAndExitMessage"] = "A tab is still processing.\n\nStop processing and exit VideoForge?",
                ["MpcBePathTitle"] = "MPC-BE Path",
                ["MpcBePathMessage"] = "Current: {0}\n\nYes: Browse for mpc-be exe\nNo: Use OS file association\nCancel: Keep current setting",
                ["MpcBeFileAssociation"] = "OS file association",
                ["MpcBeLaunchFailed"] = "Could not start the player.\n{0}\n\nSpecify it again in Settings > MPC-BE Path.",
                ["BrowserLaunchFailed"] = "Could not open the browser.\nOpen this page in your browser:\n{0}",
            },
        };
    }
}
