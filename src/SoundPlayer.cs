using System.IO;
using System.Net.Http;
using System.Windows.Media;

namespace WelbeRix;

/// <summary>呼び出しの音声を取ってきて、頼まれた順に 1 つずつ最後まで鳴らす。</summary>
public sealed class SoundPlayer
{
    public static readonly SoundPlayer Shared = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string Folder => Path.Combine(AppSettings.Dir, "sounds");

    /// <summary>最後に頼まれた音の再生。つぎの音はこれが終わってから鳴る。</summary>
    private Task _last = Task.CompletedTask;
    /// <summary>再生中のプレーヤー。参照を持たないと途中で回収されて音が止まる。</summary>
    private MediaPlayer? _player;

    private SoundPlayer()
    {
        // 前回の終了で消し損ねたファイルを片づける。
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
        catch (Exception e) { Log.Write("古い音声ファイルを消せない: " + e.Message); }
    }

    /// <summary>UI スレッドから呼ぶ。すぐ戻る。取得はすぐ始め、再生は前の音が終わってから。</summary>
    public void DownloadPlay(Uri url) => _last = PlayAfter(_last, DownloadAsync(url), url);

    private static async Task<string?> DownloadAsync(Uri url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            var ext = Path.GetExtension(url.AbsolutePath);
            var file = Path.Combine(Directory.CreateDirectory(Folder).FullName, Guid.NewGuid().ToString("N") + (ext == "" ? ".mp3" : ext));
            await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
            return file;
        }
        catch (Exception e)
        {
            Log.Write("呼び出し音声の取得に失敗: " + url + " " + e.Message);
            return null;
        }
    }

    /// <summary>UI スレッドで始まるので、await のあとも UI スレッドに戻り、MediaPlayer はそこで動く。</summary>
    private async Task PlayAfter(Task previous, Task<string?> download, Uri url)
    {
        await previous;
        var file = await download;
        if (file == null) return;
        try { await PlayAsync(file); }
        catch (Exception e) { Log.Write("呼び出し音声を再生できない: " + url + " " + e.Message); }
        finally
        {
            _player?.Close();
            _player = null;
            try { File.Delete(file); } catch { /* 次の起動で消す */ }
        }
    }

    private Task PlayAsync(string file)
    {
        var done = new TaskCompletionSource();
        var player = _player = new MediaPlayer();
        player.MediaEnded += (_, _) => done.TrySetResult();
        player.MediaFailed += (_, e) => done.TrySetException(e.ErrorException ?? new IOException("再生できません"));
        player.Open(new Uri(file));
        player.Play();
        return done.Task;
    }
}
