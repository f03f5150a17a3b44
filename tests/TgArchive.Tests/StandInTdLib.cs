using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Tests;

/// <summary>
/// The test process's one TDLib gateway over the stand-in (td_receive serves the whole process, so
/// every in-process test shares it), pointed once at a test account with one chat.
/// </summary>
internal static class StandInTdLib
{
    public const long ChatId = 70001;
    public const long MessageId = 1048576;
    public static readonly TdJsonGateway Gateway = Create();

    private static TdJsonGateway Create()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tdjson-account-").FullName, "account.json");
        File.WriteAllText(path, $$"""
            {"user":{"id":7,"first_name":"Test","phone_number":"+1 555 0100"},"code":"24680",
             "chats":[{"id":{{ChatId}},"type":"supergroup","title":"Archive Testers","order":10,
               "messages":[{"id":{{MessageId}},"date":1735696800,"text":"Has anyone tried the new search?"}]}]}
            """);
        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves alone on Unix.
        if (SetEnv("TG_STUB_ACCOUNT_FILE", path, 1) != 0) throw new InvalidOperationException("setenv failed");
        return new TdJsonGateway(NullLogger<TdJsonGateway>.Instance);
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);
}
