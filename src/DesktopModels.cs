/*
 * Immutable records carry interview, speech-setting, account, balance, billing and knowledge data,
 * and two InvalidOperationException subtypes signal an exhausted minute balance or a failed
 * sign-in.
 */
namespace DraneLia.Desktop;

internal sealed record DesktopInterview(string Id, string Company, string Position, bool Active, int KnowledgeCount);
internal sealed record DesktopSpeechConfig(string Provider, string AccessToken, bool FallbackToLocal);
/// <summary>
/// WalletBalance is 0 when a caller omits it.
/// </summary>
internal sealed record DesktopAccount(string Email, int BalanceMinutes, bool IsUnlimited, List<DesktopInterview> Interviews, decimal WalletBalance = 0);
internal sealed record DesktopBalance(int BalanceMinutes, bool IsUnlimited, decimal WalletBalance, string Email = "", int RemainingSeconds = 0);
/// <summary>
/// CreatedAt may be null, and RemainingSeconds stays null unless supplied, unlike DesktopBalance
/// where it defaults to 0.
/// </summary>
internal sealed record DesktopSessionTrackingResult(int BalanceMinutes, bool IsBillable, bool IsUnlimited, DateTimeOffset? CreatedAt, int? RemainingSeconds = null);
internal sealed record DesktopKnowledgeItem(string Id, string Title, string Answer, List<string> Keywords);

/// <summary>
/// Only a parameterless constructor exists, so no message is passed to the base exception.
/// </summary>
internal sealed class InsufficientMinutesException : InvalidOperationException
{
    public InsufficientMinutesException()
    {
    }
}

internal sealed class DesktopAuthenticationException : InvalidOperationException
{
    public DesktopAuthenticationException(string message) : base(message)
    {
    }
}
