/*
 * Switches the app's display language between English and Arabic and supplies the translated text
 * the rest of the UI reads. Apply merges the string dictionaries into the application resources,
 * updates the flow direction resource and the UI culture, and then raises LanguageChanged. T, F,
 * Count, Duration and the date helpers read those resources or the current Language afterwards.
 * Stage and Error take the plain English stages and error sentences from the core and, only while
 * Arabic is active, map them to resource keys by exact match or by regex pattern, falling back to
 * the English text.
 */
using System.IO;
using System.Windows;
namespace FluxDM.App.Services;
public static class Loc
{
    public const string System = "system";
    public const string English = "en";
    public const string Arabic = "ar";
    /// <summary>
    /// Holds the resolved code, "en" or "ar", never "system", and only Apply changes it.
    /// </summary>
    public static string Language { get; private set; } = "en";
    private static ResourceDictionary? _current;
    private static ResourceDictionary? _english;
    public static bool IsArabic => Language == Arabic;
    public static FlowDirection Flow => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public static event Action? LanguageChanged;
    /// <summary>
    /// Returns "ar" or "en" unchanged. Any other setting, including "system", becomes Arabic when
    /// either the installed or the current UI culture's two-letter name is "ar", and English
    /// otherwise.
    /// </summary>
    public static string Resolve(string setting)
    {
        if (setting is Arabic or English) return setting;
        var system = global::System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        return system == Arabic || global::System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Arabic
            ? Arabic : English;
    }
    /// <summary>
    /// Needs a running Application, because it writes into Application.Current.Resources. The
    /// English dictionary is loaded once, cached, and stays merged as the base layer. A non-English
    /// dictionary is loaded afresh and added after it, so its entries win in WPF's merged lookup
    /// while any key it lacks still resolves to English.
    /// </summary>
    public static void Apply(string setting)
    {
        var lang = Resolve(setting);
        var res = global::System.Windows.Application.Current.Resources;
        _english ??= Load(English);
        var incoming = lang == English ? _english : Load(lang);
        // Drop the previous translation layer first, so switching languages never stacks two of
        // them.
        if (_current is not null) res.MergedDictionaries.Remove(_current);
        if (!res.MergedDictionaries.Contains(_english)) res.MergedDictionaries.Add(_english);
        if (!ReferenceEquals(incoming, _english)) res.MergedDictionaries.Add(incoming);
        // Stays null while English is active, so the next switch never removes the English base.
        _current = ReferenceEquals(incoming, _english) ? null : incoming;
        // Must be set before Flow is read on the next line, because Flow depends on IsArabic.
        Language = lang;
        res["AppFlowDirection"] = Flow;
        // Setting the default thread UI culture as well lets threads created later pick up the
        // language too.
        var ci = new System.Globalization.CultureInfo(lang == Arabic ? "ar-EG" : "en-US");
        global::System.Globalization.CultureInfo.CurrentUICulture = ci;
        global::System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
        LanguageChanged?.Invoke();
    }
    /// <summary>
    /// Builds the dictionary from a pack URI for the language code; for example, "ar" gives
    /// Localization/Strings.ar.xaml.
    /// </summary>
    private static ResourceDictionary Load(string lang) => new()
    {
        Source = new Uri($"pack://application:,,,/Localization/Strings.{lang}.xaml")
    };
    /// <summary>
    /// Returns the key itself when there is no application, no entry, or a non-string entry. For
    /// example, T("Stage.Starting") returns "Stage.Starting" if that entry is missing.
    /// </summary>
    public static string T(string key) => global::System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
    /// <summary>
    /// Formats with the invariant culture. A template such as "{0} of {1}" given a single argument
    /// throws FormatException, and the unformatted template is returned instead.
    /// </summary>
    public static string F(string key, params object[] args)
    {
        try { return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, T(key), args); }
        catch (FormatException) { return T(key); }
    }
    /// <summary>
    /// Picks ".One" only for exactly 1 and ".Many" for everything else, including 0. For example,
    /// Count("Items", 3) formats "Items.Many" with 3.
    /// </summary>
    public static string Count(string key, int n) => F(n == 1 ? key + ".One" : key + ".Many", n);
    /// <summary>
    /// Outside Arabic the text is unchanged. In Arabic it is wrapped in the Lrm and Rlm marks, so
    /// Latin text keeps its order inside right-to-left sentences. Null becomes "".
    /// </summary>
    public static string Ltr(string s)
        => string.IsNullOrEmpty(s) ? s ?? "" : IsArabic ? Lrm + s + Rlm : s;
    /// <summary>
    /// Picks the unit pair from the total length and truncates with int casts. For example, 3725
    /// seconds has TotalHours 1.03, so it formats "Time.HourMin" with 1 and 2 and drops the 5
    /// seconds. Null gives "", and anything under one second, including negative spans, gives the
    /// less-than-a-second text.
    /// </summary>
    public static string Duration(TimeSpan? t)
    {
        if (t is null) return "";
        var s = t.Value;
        if (s.TotalSeconds < 1) return T("Time.LessThanSecond");
        if (s.TotalSeconds < 60) return F("Time.Sec", (int)s.TotalSeconds);
        if (s.TotalMinutes < 60) return F("Time.MinSec", (int)s.TotalMinutes, s.Seconds);
        if (s.TotalHours < 24) return F("Time.HourMin", (int)s.TotalHours, s.Minutes);
        return F("Time.DayHour", (int)s.TotalDays, s.Hours);
    }
    static readonly System.Globalization.CultureInfo ArabicCulture = new("ar-EG");
    static readonly string Lrm = "\u200e", Rlm = "\u200f";
    /// <summary>
    /// Arabic uses day-then-month with the Arabic comma and ar-EG month names. English puts the
    /// abbreviated month first and uses the thread's current culture.
    /// </summary>
    public static string Date(DateTime dt) => IsArabic ? dt.ToString("d MMMM، HH:mm", ArabicCulture)
        : dt.ToString("MMM d, HH:mm");
    public static string DateTimeShort(DateTime dt) => IsArabic ? dt.ToString("g", ArabicCulture) : dt.ToString("g");
    public static string Time(DateTimeOffset? dt) => dt is null ? "" : IsArabic ? dt.Value.ToString("t", ArabicCulture) : dt.Value.ToString("t");
    // ---- Localizing progress stages and error messages ---------------------
    // The core reports those in plain English, so translation happens only
    // here: an exact entry first, then a pattern entry whose parameters are
    // localized again when the core itself wrapped a message.
    static System.Text.RegularExpressions.Regex Rx(string pattern)
        => new(pattern, global::System.Text.RegularExpressions.RegexOptions.CultureInvariant | global::System.Text.RegularExpressions.RegexOptions.Singleline);
    /// <summary>
    /// Compared ordinally, so a stage must match exactly, including case and spacing. Some stages
    /// share Status. or Video. keys with other parts of the UI.
    /// </summary>
    static readonly Dictionary<string, string> StageKeys = new(StringComparer.Ordinal)
    {
        ["Starting"] = "Stage.Starting",
        ["Connecting"] = "Stage.Connecting",
        ["Downloading"] = "Status.Downloading",
        ["Downloading video"] = "Stage.DownloadingVideo",
        ["Downloading audio"] = "Stage.DownloadingAudio",
        ["Finalizing"] = "Stage.Finalizing",
        ["Analyzing streams"] = "Stage.Analyzing",
        ["Verifying"] = "Stage.Verifying",
        ["Remuxing to TS"] = "Stage.RemuxTs",
        ["Remuxing to MP4"] = "Stage.RemuxMp4",
        ["Merging into MP4"] = "Stage.MergeMp4",
        ["Extracting audio"] = "Stage.ExtractAudio",
        ["Converting audio to AAC"] = "Stage.AudioAac",
        ["Converting audio to MP3"] = "Stage.AudioMp3",
        ["Converting video to H.264"] = "Stage.VideoH264",
        ["Checking the video"] = "Stage.CheckingVideo",
        ["Waiting for a fresh link"] = "Status.WaitingForLink",
        ["Completed"] = "Status.Completed",
        ["Canceled"] = "Status.Canceled",
        ["Paused"] = "Status.Paused",
        ["Failed"] = "Status.Failed",
        ["Link expired"] = "Status.LinkExpired",
        ["Audio only"] = "Video.AudioOnly",
        ["Extracted from video"] = "Video.FromVideo",
        ["Original"] = "Video.Original",
    };
    /// <summary>
    /// Each Args string has one letter per capture group, and "k" passes the group text through
    /// unchanged. For example, "Reconnecting (2/5)" yields F("Stage.Reconnecting", "2", "5"). The
    /// retry pattern only matches a total of 3.
    /// </summary>
    static readonly (System.Text.RegularExpressions.Regex Pattern, string Key, string Args)[] StagePatterns =
    [
        (Rx("^Reconnecting \\((\\d+)/(\\d+)\\)$"), "Stage.Reconnecting", "kk"),
        (Rx(@"^Waiting to retry \((\d+)/3\)$"), "Stage.WaitingRetry", "k"),
    ];
    /// <summary>
    /// These are whole sentences. Any change in wording or punctuation misses this table and falls
    /// through to ErrorPatterns, and then to the English text.
    /// </summary>
    static readonly Dictionary<string, string> ErrorKeys = new(StringComparer.Ordinal)
    {
        ["Access denied (HTTP 401). The link may require you to sign in."] = "Error.Http401",
        ["Access forbidden (HTTP 403). The link may have expired."] = "Error.Http403",
        ["File not found on the server (HTTP 404)."] = "Error.Http404",
        ["The file is no longer available (HTTP 410)."] = "Error.Http410",
        ["The link now opens a web page instead of the file; it has probably expired. Refresh the link to continue."]
            = "Error.ExpiredPage",
        ["the server sent a web page instead of the file"] = "Error.Restart.WebPage",
        ["the server ignored the range request"] = "Error.Restart.Range",
        ["the server returned a different byte range"] = "Error.Restart.DifferentRange",
        ["the file size changed on the server"] = "Error.Restart.SizeChanged",
        ["the file changed on the server (ETag)"] = "Error.Restart.ETag",
        ["the file content changed on the server"] = "Error.Restart.Content",
        ["server does not support resuming"] = "Error.Restart.NoResume",
        ["Download stopped before all parts were complete."] = "Error.Incomplete",
        ["The server closed the connection before the part was complete."] = "Error.ClosedEarly",
        ["The server did not respond in time."] = "Error.Timeout",
        ["Internal error: downloaded parts do not cover the whole file."] = "Error.InternalParts",
        ["Internal error: downloaded size does not match the file size."] = "Error.InternalSize",
        ["Only http:// and https:// links can be downloaded."] = "Error.OnlyHttp",
        ["Only http(s) URLs are supported."] = "Error.OnlyHttpUrls",
        ["This video is protected by DRM and cannot be downloaded."] = "Error.Drm",
        ["No video was found at this address."] = "Error.NoVideo",
        ["No downloadable video was found on this page."] = "Error.NoVideoOnPage",
        ["No downloadable formats were found for this video."] = "Error.NoFormats",
        ["This video selection expired."] = "Error.SelectionExpired",
        ["No format selected."] = "Error.NoFormatSelected",
        ["Missing video options."] = "Error.MissingVideoOptions",
        ["The downloaded file does not contain a video stream."] = "Error.NoVideoStream",
        ["The downloaded file does not contain an audio stream."] = "Error.NoAudioStream",
        ["the file has no video stream"] = "Error.FileNoVideo",
        ["The output file is empty."] = "Error.OutputEmpty",
        ["The output file has no video stream."] = "Error.OutputNoVideo",
        ["The output file has no audio stream."] = "Error.OutputNoAudio",
        ["The output file has no playable duration."] = "Error.OutputNoDuration",
        ["yt-dlp finished but no output file was produced."] = "Error.YtDlpNoOutput",
        ["Updates are only accepted over HTTPS."] = "Error.Update.Https",
        ["The update information is not signed by Norneria Studio, so it was ignored."] = "Error.Update.Signature",
        ["The update information is empty."] = "Error.Update.Empty",
        ["The update information is for another product."] = "Error.Update.Product",
        ["The update information has no valid version."] = "Error.Update.Version",
        ["The update information has no valid installer."] = "Error.Update.Installer",
        ["The installer was not served over HTTPS."] = "Error.Update.InstallerHttps",
        ["The installer is larger than announced."] = "Error.Update.Larger",
        ["The installer download is incomplete."] = "Error.Update.Incomplete",
        ["The installer failed its integrity check (SHA-256) and was deleted."] = "Error.Update.Integrity",
        ["The update information is too large."] = "Error.Update.TooLarge",
    };
    // Each argument names how it is itself localized ("k" key here, "n"
    // Latin name kept as-is, "m" another sentence to translate first).
    static readonly (System.Text.RegularExpressions.Regex Pattern, string Key, string Args)[] ErrorPatterns =
    [
        (Rx(@"^The link has expired or is no longer allowed \(HTTP (\d+)\)\. Refresh the link to continue\.$"),
            "Error.Expired", "k"),
        (Rx(@"^The server returned HTTP (\d+) ?(.*?)\.$"), "Error.Http", "kk"),
        (Rx(@"^The file keeps changing on the server: (.*)$"), "Error.KeepsChanging", "m"),
        (Rx(@"^No data received for (\d+) seconds\.$"), "Error.NoData", "k"),
        (Rx(@"^Size check failed: expected (\d+) bytes, file has (\d+)\.$"), "Error.SizeCheck", "kk"),
        (Rx(@"^Not enough disk space on (.+?): (.+?) needed, (.+?) free\.$"), "Error.DiskSpace", "knn"),
        (Rx("^Unexpected error: (.*)$"), "Error.Unexpected", "m"),
        (Rx("^Could not produce the output file\\. ?(.*)$"), "Error.NoOutput", "m"),
        (Rx(@"^The output duration \((.+?)s\) does not match the source \((.+?)s\)\.$"), "Error.Duration", "kk"),
        (Rx(@"^These streams \((.*?)\) can't be saved as TS without re-encoding\. Choose MP4 instead\.$"),
            "Error.TsStreams", "k"),
        (Rx("^Could not read the media file: (.*)$"), "Error.MediaRead", "k"),
        (Rx("^FFmpeg failed: (.*)$"), "Error.Ffmpeg", "k"),
        (Rx("^Required tool not found: (.*)$"), "Error.ToolMissing", "k"),
        (Rx(@"^(\S+) did not finish in time\.$"), "Error.ToolTimeout", "k"),
        (Rx(@"^yt-dlp failed with exit code (-?\d+)\.$"), "Error.YtDlpExit", "k"),
        (Rx("^Kept the original format: (.*)$"), "Error.KeptOriginal", "m"),
    ];
    /// <summary>A progress stage as the core reported it: localized when it is
    /// one of the known fixed stages, otherwise used as-is.</summary>
    public static string Stage(string? englishStage)
        => Translate(englishStage, StageKeys, StagePatterns);
    /// <summary>An error message as the core reported it, localized the same
    /// way (pattern parameters that are sentences themselves are localized
    /// again; ones that are Latin names are wrapped for left-to-right display).</summary>
    public static string Error(string? englishMessage)
        => Translate(englishMessage, ErrorKeys, ErrorPatterns);
    /// <summary>
    /// Serves both Stage and Error. An "m" argument is always translated against the error tables,
    /// even when the outer text was a stage.
    /// </summary>
    static string Translate(string? text, Dictionary<string, string> keys,
        (System.Text.RegularExpressions.Regex Pattern, string Key, string Args)[] patterns)
    {
        // Outside Arabic every message is shown as the core produced it.
        if (string.IsNullOrEmpty(text) || !IsArabic) return text ?? "";
        if (keys.TryGetValue(text, out var key)) return T(key);
        // Patterns are tried in array order and the first match wins, so a general pattern placed
        // earlier would shadow a later one.
        foreach (var (rx, pattern, args) in patterns)
        {
            var m = rx.Match(text);
            if (!m.Success) continue;
            var values = new object[m.Groups.Count - 1];
            for (var i = 1; i < m.Groups.Count; i++)
            {
                var v = m.Groups[i].Value;
                // Groups with "k", or with no letter in Args, keep their raw text. For example,
                // "Unexpected error: The server did not respond in time." captures the inner
                // sentence as "m", which translates to Error.Timeout before being placed into
                // Error.Unexpected.
                values[i - 1] = i - 1 < args.Length ? args[i - 1] switch
                {
                    'm' => Translate(v, ErrorKeys, ErrorPatterns),
                    'n' => Ltr(v),
                    _ => v,
                } : v;
            }
            // Captured numbers stay strings, so the output does not depend on culture, and extra
            // values beyond the template's placeholders are ignored.
            return F(pattern, values);
        }
        return text;
    }
}
