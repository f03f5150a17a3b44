/*
 * Shapes credential statuses and exceptions for HTTP responses, adding diagnostic detail only when
 * the host runs in Development or the developer diagnostics setting equals "1".
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using TgArchive.Core;

namespace TgArchive.Server;

public sealed class CredentialPresentation(IHostEnvironment environment, IConfiguration configuration)
{
    public bool Enabled => environment.IsDevelopment() || configuration["TG_ARCHIVE_DEVELOPER_DIAGNOSTICS"]=="1";

    public CredentialStatus Status(CredentialStatus value)
    {
        var status=CredentialMessages.Normalize(value);
        // When diagnostics are off, Diagnostic is cleared rather than passed through, and
        // DiagnosticsEnabled tells the client which case applied.
        return status with { DiagnosticsEnabled=Enabled, Diagnostic=Enabled ? status.Diagnostic : null };
    }

    public Dictionary<string,object> Error(Exception exception)
    {
        var code=CredentialMessages.ExceptionCode(exception);
        var error=new Dictionary<string,object> { ["error"]=CredentialMessages.UserMessage(code), ["errorCode"]=code, ["diagnosticsEnabled"]=Enabled };
        if(Enabled)
            error["diagnostic"]=CredentialMessages.Describe(code,configuration["CredentialService:BaseUrl"],null,(int?)(exception as HttpRequestException)?.StatusCode);
        return error;
    }
}
