/*
 * Drives an MPC-BE player by starting it on a file and by reading its local web interface. The
 * variables.html page is fetched and parsed with two regexes into a state string and a millisecond
 * position, which is turned into HH:mm:ss.fff. StartMonitoring and StopMonitoring share
 * _monitorCts, _monitorTask and _lastState to run a one-second polling task. A state change from
 * "2" to "1" raises PauseDetected on the dispatcher captured at construction. Construct the
 * service on the UI thread so that dispatcher is the UI's.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace VideoForge.Services;

/// <summary>
/// MPC-BE Web Interface（localhost:<port>）経由で再生を制御するサービス。
/// <para>
/// 役割:
/// - 再生ステートの監視（<see cref="StartMonitoring"/> / <see cref="StopMonitoring"/>）
/// - 再生中からポーズへの遷移を検出して通知（<see cref="PauseDetected"/>）
/// </para>
/// State 値: 1=Paused, 2=Playing
/// </summary>
public partial class MpcBeService : IDisposable
{
    private readonly int _port;
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;
    /// <summary>
    /// Set to null at each start so that the first poll can never look like a pause.
    /// </summary>
    private string? _lastState;
    /// <summary>
    /// A one-second timeout keeps a stalled request from holding up the loop much beyond its
    /// interval, and the loop catches the resulting exception.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(1) };
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher; // UIスレッドのDispatcher

    /// <summary>Playing→Paused 遷移時に再生位置（HH:mm:ss.fff）を通知する。UIスレッドで発火する。</summary>
    public event Action<string>? PauseDetected;

    public MpcBeService(int port = 13579)
    {
        _port = port;
    }

    private string BaseUrl => $"http://127.0.0.1:{_port}";

    /// <summary>起動中の mpc-be64.exe / mpc-be.exe が 2 つ以上あるかどうかを返す。</summary>
    public static bool IsMultipleInstancesRunning()
    {
        // Both executable names are counted together, so one 64-bit and one 32-bit instance
        // already give true.
        return Process.GetProcessesByName("mpc-be64").Length +
               Process.GetProcessesByName("mpc-be").Length > 1;
    }

    /// <summary>mpc-be64.exe または mpc-be.exe のフルパス。見つからない場合は null。</summary>
    public string? MpcBePath { get; set; }

    /// <summary>
    /// mpc-be に filePath を起動引数で渡して開く。既に起動中でも新規プロセスを起動し、
    /// mpc-be の複数起動を許可する。
    /// MpcBePath が null の場合は ShellExecute フォールバック。
    /// 起動できなかった場合（パス誤り、関連付けなし）は false。
    /// </summary>
    public bool OpenFile(string filePath)
    {
        try
        {
            if (!string.IsNullOrEmpty(MpcBePath))
            {
                // The path is quoted so that a file path containing spaces arrives as a single
                // argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = MpcBePath,
                    Arguments = $"\"{filePath}\"",
                    UseShellExecute = false
                });
                return true;
            }
            // With no player path, the file itself is opened, so the OS file association chooses
            // the program.
            Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 現在の再生位置を "00:20:37.054" 形式で返す。取得できない場合は null。
    /// </summary>
    public async Task<string?> GetPositionAsync()
    {
        // Request failures and timeouts are not caught here and reach the caller; null means only
        // that the page had no position element.
        var (_, position) = await QueryVariablesAsync();
        return position;
    }

    /// <summary>
    /// mpc-be 再生ステートの監視を開始する。1s ポーリングで Playing→Paused 遷移を検出し
    /// <see cref="PauseDetected"/> を発火する。二重起動は無視される（冪等）。
    /// </summary>
    public void StartMonitoring()
    {
        // The existing task makes a repeat call a no-op until StopMonitoring clears it.
        if (_monitorTask is not null) return;
        _lastState = null;
        _monitorCts = new CancellationTokenSource();
        _monitorTask = MonitorLoopAsync(_monitorCts.Token);
    }

    /// <summary>監視を停止する。StartMonitoring 前に呼んでも安全（冪等）。</summary>
    public void StopMonitoring()
    {
        var cts = _monitorCts;
        var task = _monitorTask;
        // The fields are cleared before cancelling so that an immediate StartMonitoring creates a
        // fresh loop while the old one winds down.
        _monitorCts = null;
        _monitorTask = null;
        cts?.Cancel();

        if (task is not null && cts is not null)
        {
            // The token source is disposed only after the loop finishes, because the loop is still
            // waiting on its token.
            task.ContinueWith(_ => cts.Dispose());
        }
        else
        {
            cts?.Dispose();
        }
    }

    /// <summary>
    /// ポーリングループ。state/position のどちらかが取得できない場合は無視して
    /// 直前値を維持する。1s 間隔で GET し、通信エラーは無視する。
    /// </summary>
    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (state, position) = await QueryVariablesAsync(ct);
                // If either value is missing, _lastState is left unchanged, so a partial page
                // cannot fake a transition.
                if (state is not null && position is not null)
                {
                    // For polls of "2", "2", "1", "1" the event fires once, on the third poll.
                    if (_lastState == "2" && state == "1")
                    {
                        // BeginInvoke queues the handler without waiting, so the loop never blocks
                        // on UI work.
                        _dispatcher.BeginInvoke(() => PauseDetected?.Invoke(position));
                    }
                    _lastState = state;
                }
            }
            catch
            {
            }

            try
            {
                // A request cancelled by the token is swallowed above, and this delay then throws
                // at once and ends the loop.
                await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<(string? state, string? position)> QueryVariablesAsync(CancellationToken ct = default)
    {
        var body = await _http.GetStringAsync($"{BaseUrl}/variables.html", ct);
        var stateMatch = StateRegex().Match(body);
        var posMatch = PositionRegex().Match(body);
        var state = stateMatch.Success ? stateMatch.Groups[1].Value.Trim() : null;
        string? position = null;
        if (posMatch.Success)
        {
            // The digits are milliseconds, e.g. 1237054 becomes "00:20:37.054".
            position = MillisecondsToTime(long.Parse(posMatch.Groups[1].Value));
        }
        return (state, position);
    }

    /// <summary>ミリ秒を HH:mm:ss.fff 形式に変換する。</summary>
    private static string MillisecondsToTime(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        // Casting TotalHours lets the hours exceed 23, e.g. 90000000 ms gives "25:00:00.000".
        return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    [GeneratedRegex(@"<p id=""state"">([^<]+)</p>")]
    private static partial Regex StateRegex();

    /// <summary>
    /// Only digits match, so a non-numeric position yields null rather than a parse error.
    /// </summary>
    [GeneratedRegex(@"<p id=""position"">(\d+)</p>")]
    private static partial Regex PositionRegex();

    public void Dispose()
    {
        // Monitoring is stopped first so that the loop stops issuing requests on the client being
        // disposed.
        StopMonitoring();
        _http.Dispose();
    }
}
