/*
 * Fills the "ja" entry of Lang's shared Strings table with the Japanese interface text. The work
 * happens in this part's static constructor. The view models and views never use Japanese
 * directly: they call Lang.Get with a key such as "MuxValidation" or "Error", plus any format
 * arguments. The key and argument shape must therefore match across languages. A key missing here,
 * or a placeholder left out, changes only what the user reads, never which code runs.
 */
namespace VideoForge
{
    public static partial class Lang
    {
        /// <summary>
        /// Runs once, before the first use of any Lang member, so "ja" is registered before
        /// SetLanguage or Get can look for it. An exception thrown here turns every later use of
        /// Lang into a TypeInitializationException, including English lookups and the fallback
        /// path. This happens because both languages live in the same class.
        /// </summary>
        static Lang()
        {
            // The index initializer sets each entry through the indexer rather than Add. Each
            // value is a composite format string whose numbered placeholders must stay as the
            // callers expect: Get("Error", ex.Message) fills {0}, and "EncodingProgress" gets a
            // number and two texts, so 42.37 through {0:F1} shows "42.4". Underscores in menu
            // texts mark WPF access keys, so "ファイル(_F)" opens on Alt+F. Filter values follow the
            // file-dialog "label|patterns" pairing with ";" between patterns; an odd number of "|"
            // parts makes the dialog reject the filter.
            Strings["ja"] = new()
            {
                // Menu
                ["MenuFile"] = "ファイル(_F)",
                ["MenuOpenFile"] = "ファイルを開く(_O)...",
                ["MenuExit"] = "終了(_X)",
                ["MenuSettings"] = "設定(_S)",
                ["MenuLanguage"] = "言語(_L)",
                ["MenuFfmpegPath"] = "_FFmpegパス...",
                ["MenuMpcBePath"] = "_MPC-BEパス...",
                ["MenuDeleteSettings"] = "設定を削除して終了(_D)...",
                ["MenuHelp"] = "ヘルプ(_H)",
                ["MenuReadMe"] = "説明書(_R)",
                ["MenuAbout"] = "バージョン情報(_A)...",

                // Tabs
                ["TabMerge"] = "結合",
                ["TabExtract"] = "抽出",
                ["TabVolume"] = "音量",
                ["TabEncode"] = "エンコード",
                ["TabChapter"] = "チャプター",
                ["TabDemux"] = "Demux",
                ["TabMux"] = "Mux",

                // Common
                ["Browse"] = "参照...",
                ["Execute"] = "実行",
                ["Cancel"] = "キャンセル",
                ["Ready"] = "準備完了",
                ["Processing"] = "処理中...",
                ["Cancelled"] = "キャンセルしました",
                ["Error"] = "エラー: {0}",
                ["OutputLabel"] = "出力:",
                ["OutputChange"] = "変更...",
                ["MultiFilePlaceholder"] = "動画ファイルをドラッグ＆ドロップ、またはファイル追加をクリック",
                ["Original"] = "オリジナル",
                ["InputGroup"] = "入力",
                ["Play"] = "再生",
                ["Ok"] = "OK",
                ["RotationWrittenAsMov"] = "この動画には回転情報があるため MOV で出力します (MKV では横倒しで再生されます)。",
                ["RotationMovNotPossible"] = "この動画には回転情報がありますが、MOV に無劣化で入れられないコーデックのため MKV で出力します (横倒しで再生される場合があります)。",
                ["RotationWrittenAsMovSubtitlesDropped"] = "この動画には回転情報があるため MOV で出力します。画像形式の字幕は MOV に入れられないため引き継がれません。",
                ["RotationUnsafeContainer"] = "この動画には回転情報があります。MKV では横倒しで再生される場合があります。",

                // About
                ["AboutTitle"] = "VideoForge について",
                ["AboutDescription"] = "オールインワン動画処理ツール",
                ["AboutPoweredBy"] = "Powered by FFmpeg.",

                // File dialogs
                ["VideoFilter"] = "動画ファイル|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.m4v;*.ts;*.mts;*.vob",
                ["UnsupportedFormat"] = "このファイル形式はサポートされていません。",
                ["FolderNotSupported"] = "フォルダは読み込めません。",
                ["DropOneFileOnly"] = "ファイルは 1 つだけドラッグ&ドロップしてください。",
                ["VideoFilterTitle"] = "動画ファイルを選択",
                ["OutputFilter"] = "MP4|*.mp4|MKV|*.mkv|MOV|*.mov|すべてのファイル|*.*",
                ["OutputFilterTitle"] = "出力ファイルを指定",

                // Media info card
                ["MediaInfo"] = "メディア情報",
                ["Video"] = "映像",
                ["Audio"] = "音声",
                ["Mono"] = "モノラル",
                ["Stereo"] = "ステレオ",
                ["LoadingMediaInfo"] = "メディア情報を読み込み中...",

                // Merge tab
                ["AddFiles"] = "ファイル追加...",
                ["RemoveSelected"] = "削除",
                ["MoveUp"] = "上へ",
                ["MoveDown"] = "下へ",
                ["ClearAll"] = "全消去",
                ["MergeStatus"] = "{0}ファイルを結合中...",
                ["MergeComplete"] = "結合完了！",
                ["MergeMixedFormat"] = "結合するファイルはすべて同じ形式（拡張子）である必要があります。同じ形式のファイルだけを選んでください。",

                // Mux tab
                ["MuxVideoLabel"] = "映像",
                ["MuxAudioLabel"] = "音声",
                ["MuxOutputFormatLabel"] = "出力形式:",
                ["MuxAudioFilter"] = "音声ファイル|*.wav;*.flac;*.aac;*.m4a;*.mp3;*.aif;*.aiff;*.ogg;*.opus|すべてのファイル|*.*",
                ["MuxAudioFilterTitle"] = "音声ファイルを選択",
                ["MuxStatus"] = "映像と音声を結合中...",
                ["MuxComplete"] = "Mux 完了！",
                ["MuxValidation"] = "映像ファイルと音声ファイルの両方を指定してください。",

                // Demux tab
                ["DemuxInputLabel"] = "映像",
                ["DemuxOutputFormatLabel"] = "出力形式:",
                ["DemuxFormatCopy"] = "コピー (元コーデック保持)",
                ["DemuxFormatWav"] = "WAV (PCM 16-bit)",
                ["DemuxStatus"] = "音声を抽出中...",
                ["DemuxComplete"] = "Demux 完了！",
                ["DemuxValidation"] = "音声トラックを持つ映像ファイルを指定してください。",
                ["DemuxNoAudio"] = "このファイルには音声トラックがありません。",

                // Extract tab
                ["StartTime"] = "開始:",
                ["EndTime"] = "終了:",
                ["SetCurrent"] = "現在位置",
                ["SetCurrentToStart"] = "現在の再生位置を開始に設定",
                ["SetCurrentToEnd"] = "現在の再生位置を終了に設定",
                ["GetPosition"] = "位置取得",
                ["AutoDetect"] = "一時停止で自動検出",
                ["MpcBeGroup"] = "MPC-BE",
                ["MpcBeNotResponding"] = "MPC-BE が応答しません",
                ["AddRangeGroup"] = "範囲追加",
                ["AddRange"] = "範囲追加",
                ["ExtractionRanges"] = "抽出範囲",
                ["Remove"] = "削除",
                ["Clear"] = "クリア",
                ["RangeHint"] = "上で範囲を追加、または空のまま開始/終了を直接使用",
                ["AddChaptersOption"] = "セグメント境界にチャプターを追加 (MP4/MKV)",
                ["NoValidRanges"] = "有効な範囲がありません。範囲を追加するか、開始/終了時刻を設定してください。",
                ["DetectingKeyframes"] = "キーフレームを検出中...",
                ["Extracting"] = "抽出中 ({0} - {1})...",
                ["ExtractComplete"] = "抽出完了！",

                // Volume tab
                ["AnalyzeFirst"] = "分析",
                ["AnalysisResults"] = "分析結果",
                ["Analyzing"] = "分析中...",
                ["AnalyzeComplete"] = "分析完了",
                ["VolumeProcessing"] = "音量調整中...",
                ["VolumeComplete"] = "音量調整完了！",
                ["ProcessingSettings"] = "処理設定",
                ["TruePeakMode"] = "True Peakモード",
                ["LufsMode"] = "LUFSモード",
                ["TruePeakSlider"] = "True Peak:",
                ["LufsSlider"] = "LUFS:",
                ["AfterLabel"] = "処理後:",
                ["BeforeLabel"] = "処理前:",
                ["LoudnessLabel"] = "ラウドネス:",
                ["LraLabel"] = "LRA:",

                // Encode tab
                ["VideoSettings"] = "映像設定",
                ["Codec"] = "コーデック:",
                ["Encoder"] = "エンコーダー:",
                ["Preset"] = "プリセット:",
                ["Resolution"] = "解像度:",
                ["FrameRate"] = "フレームレート:",
                ["Bitrate"] = "ビットレート:",
                ["Threads"] = "スレッド数:",
                ["AudioSettings"] = "音声設定",
                ["AudioCodec"] = "コーデック:",
                ["AudioBitrate"] = "ビットレート:",
                ["SampleRate"] = "サンプルレート:",
                ["BitDepth"] = "ビット深度:",
                ["AudioModeCopy"] = "(コピー)",
                ["AudioModeLossy"] = "(非可逆)",
                ["AudioModeLossless"] = "(可逆)",
                ["DetectingEncoders"] = "利用可能なエンコーダーを検出中...",
                ["EncodersDetected"] = "検出したエンコーダー: {0}",
                ["NoEncodersDetected"] = "エンコーダーが見つかりません",
                ["ReadyToEncode"] = "設定して実行をクリック",
                ["Encoding"] = "エンコード中...",
                ["EncodingProgress"] = "エンコード中... {0:F1}%  [{1} / {2}]",
                ["EncodeComplete"] = "エンコード完了！",
                ["FfmpegError"] = "ffmpegがエラーコード{0}で終了しました",
                ["PresetFastest"] = "最速",
                ["PresetStandard"] = "標準",
                ["PresetBestQuality"] = "最高画質",
                ["Deinterlace"] = "デインターレース (bwdif)",
                ["RecoPrefix"] = "推奨:",
                ["RecoCodec"] = "{0}",
                ["RecoBitrate"] = "{0} kbps",
                ["RecoDeinterlace"] = "Deinterlace ON",
                ["RecoHevcWhy"] = "旧コーデックなのでHEVCで再圧縮が効率的",

                // Chapter edit tab
                ["AddChapter"] = "追加",
                ["LoadChapters"] = "TXT読込...",
                ["SaveChapters"] = "TXT保存...",
                ["ExtractChapters"] = "ファイルから抽出",
                ["RemoveChapters"] = "ファイルから削除",
                ["ChapterWritten"] = "完了！ {0}個のチャプターを書き込みました",
                ["ChapterExtracted"] = "{0}個のチャプターを抽出しました",
                ["ChapterRemoved"] = "チャプターをファイルから削除しました",
                ["RemoveChaptersConfirm"] = "このファイルから全チャプターを削除しますか？\nファイルが直接変更されます。",
                ["RemoveChaptersConfirmTitle"] = "確認",
                ["NoChaptersFound"] = "ファイルにチャプターが見つかりません",
                ["ChapterNotSupported"] = "この形式はチャプターに対応していません",
                ["ChaptersGroup"] = "チャプター一覧",
                ["ChapterActionsGroup"] = "チャプター操作",
                ["WriteChapters"] = "チャプター書込",
                ["Delete"] = "削除",
                ["TimeHeader"] = "時間",
                ["NameHeader"] = "名前",

                // Chain output
                ["ChainOutput"] = "出力チェーン",
                ["ChainOutputTooltip"] = "有効にすると、各タブの出力が自動的に他のタブの入力に設定されます",

                // FFmpeg path
                ["FfmpegPathTitle"] = "FFmpegパス",
                ["FfmpegPathMessage"] = "現在: {0}\n\nはい: ffmpeg.exeのあるフォルダを参照\nいいえ: システムPATHを使用\nキャンセル: 現在の設定を維持",
                ["FfmpegSystemPath"] = "システムPATH",
                ["FfmpegFolderInvalid"] = "このフォルダに ffmpeg.exe と ffprobe.exe が見つかりません。\n{0}\n\n設定は変更していません。別のフォルダを選択してください。",
                ["FfmpegNotOnPath"] = "システムPATHに FFmpeg が見つかりません。\n\n設定は変更していません。",
                ["FfmpegNotFoundTitle"] = "FFmpegが見つかりません",
                ["FfmpegNotFoundMessage"] = "FFmpeg (ffmpeg.exe と ffprobe.exe) が見つかりません。\n探した場所: {0}\n\nVideoForge は全ての処理に FFmpeg を使用します。FFmpeg Manager でインストールするか、ffmpeg.exe のあるフォルダを指定してください。\n\nはい: 今すぐフォルダを指定する\nいいえ: 後で指定する (設定メニューの「FFmpegパス」)",

                // Settings
                ["DeleteSettingsTitle"] = "設定の削除",
                ["DeleteSettingsFailed"] = "一部のファイルを削除できませんでした。\n{0}\n\n{1}\n\nVideoForge は保存せずに終了します。フォルダを手動で削除するか、もう一度実行してください。",
                ["DeleteSettingsMessage"] = "次のフォルダを削除して、保存せずに VideoForge を終了します。\n\n{0}\n\nVideoForge のフォルダを削除する前に実行すると、このパソコンに何も残りません。",
                ["StopAndExitMessage"] = "処理中のタブがあります。\n\n処理を中止して VideoForge を終了しますか？",
                ["MpcBePathTitle"] = "MPC-BEパス",
                ["MpcBePathMessage"] = "現在: {0}\n\nはい: MPC-BEのEXEを参照\nいいえ: OSのファイル関連付けを使用\nキャンセル: 現在の設定を維持",
                ["MpcBeFileAssociation"] = "OSのファイル関連付け",
                ["MpcBeLaunchFailed"] = "プレーヤーを起動できませんでした。\n{0}\n\n設定メニューの「MPC-BEパス」で指定し直してください。",
                ["BrowserLaunchFailed"] = "ブラウザを開けませんでした。\n次のページをブラウザで開いてください:\n{0}",
            };
        }
    }
}
