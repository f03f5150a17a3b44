using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Tests;

/// <summary>
/// The test process's one TDLib gateway over the stand-in (td_receive serves the whole process, so
/// every in-process test shares it, one at a time in the "Website" collection), pointed at a test
/// account with one chat unless a test points it at its own account file.
/// </summary>
internal static class StandInTdLib
{
    public const long ChatId = 70001;
    public const long MessageId = 1048576;
    /// <summary>A public channel with one video, which the stand-in downloads in about five seconds.</summary>
    public const long VideoChatId = 70002;
    /// <summary>An MP4 header, then deterministic bytes: 3 MiB in all.</summary>
    public static readonly byte[] Video = [.. new byte[] { 0, 0, 0, 0x18 }, .. "ftypmp42"u8, .. Enumerable.Range(0, 3 * 1024 * 1024 - 12).Select(i => (byte)(i * 7))];
    private static readonly string DefaultAccount = WriteDefaultAccount();
    public static readonly TdJsonGateway Gateway = Create();

    private static string WriteDefaultAccount()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tdjson-account-").FullName, "account.json");
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path)!, "clip.mp4"), Video);
        File.WriteAllText(path, $$"""
            {"user":{"id":7,"first_name":"Test","phone_number":"+1 555 0100"},"code":"24680",
             "chats":[{"id":{{ChatId}},"type":"supergroup","title":"Archive Testers","order":10,
               "messages":[{"id":{{MessageId}},"date":1735696800,"text":"Has anyone tried the new search?"}]},
              {"id":{{VideoChatId}},"type":"channel","username":"archive_clips","title":"Archive Clips","order":5,
               "messages":[{"id":{{MessageId}},"date":1735696800,"video":{"path":"clip.mp4","file_name":"clip.mp4","duration":10} }]}]}
            """);
        return path;
    }

    private static TdJsonGateway Create()
    {
        Point(DefaultAccount);
        return new TdJsonGateway(NullLogger<TdJsonGateway>.Instance);
    }

    /// <summary>Serves another account file from now on (the stand-in rereads it when the path changes); null goes back to the default one.</summary>
    public static void UseAccount(string? path)
    {
        _ = Gateway;
        Point(path ?? DefaultAccount);
    }

    // The stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves alone on Unix.
    private static void Point(string path)
    {
        if (SetEnv("TG_STUB_ACCOUNT_FILE", path, 1) != 0) throw new InvalidOperationException("setenv failed");
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);
}
