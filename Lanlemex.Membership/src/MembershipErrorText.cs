using AccountPlatform.Client.Http;

namespace Lanlemex.Membership;

/// <summary>
/// Turns any failure from the membership layer into one plain-words sentence.
/// </summary>
public static class MembershipErrorText
{
    /// <summary>Shown when the membership service cannot be reached.</summary>
    public const string Network = "暂时连不上会员服务，请检查网络后重试。";
    /// <summary>Shown outside test mode when no production configuration is present.</summary>
    public const string NotConfigured = "正式会员服务尚待审核与生产配置。";
    /// <summary>
    /// Fallbacks differ by mode; NotConfigured takes precedence only outside test mode.
    /// </summary>
    public const string TestModeFallback = "网络或账号服务暂不可用，请重试。";
    public const string ProductionFallback = "会员服务暂时不可用，请稍后重试。";

    /// <summary>One plain sentence for any caught exception. SmsLogin/ProductApi messages go through as-is;
    /// a network failure becomes the Network sentence; a missing production configuration becomes
    /// NotConfigured; anything else becomes the mode's fallback.</summary>
    public static string Describe(Exception exception, bool isTestMode, bool hasProductionConfiguration)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Service messages pass through unchanged and take precedence over network classification.
        if (exception is SmsLoginException sms) return sms.Message;
        if (exception is ProductApiException api) return api.Message;
        if (IsNetworkFailure(exception)) return Network;
        if (!isTestMode && !hasProductionConfiguration) return NotConfigured;
        return isTestMode ? TestModeFallback : ProductionFallback;
    }

    /// <summary>Did this exception (or an inner or aggregated one) fail at the
    /// transport level rather than answering with a protocol refusal?</summary>
    public static bool IsNetworkFailure(Exception exception)
    {
        // Walks at most 8 levels of InnerException, so a very deep chain past that depth counts as
        // not a network failure.
        for (int depth = 0; exception is not null && depth < 8; exception = exception.InnerException, depth++)
        {
            // OperationCanceledException counts as network failure, so a cancellation is shown as
            // the Network sentence.
            if (exception is HttpRequestException
                or System.Net.Sockets.SocketException
                or TimeoutException
                or OperationCanceledException)
                return true;
            // These OIDC codes mean the exchange broke down rather than being refused, so they map
            // to Network too.
            if (exception is ProductOidcException oidc && oidc.Code is "transport_failure" or "timeout" or "server_protocol_failure")
                return true;
            // Each aggregated inner exception is checked recursively with its own depth limit.
            if (exception is AggregateException aggregate && aggregate.InnerExceptions.Any(IsNetworkFailure))
                return true;
        }
        return false;
    }
}
