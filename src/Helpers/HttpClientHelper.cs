/*
 * Shared string constants: a user-agent value and two client names, one built with nameof.
 */
namespace Dalnerex.Helpers;

public static class HttpClientHelper
{
    public const string UserAgent = "ElviVo Launcher";
    public const string TwinClient = nameof(TwinClient);
    public const string TwinClientAutoRedirect = "TwinClientAutoRedirect";
}
