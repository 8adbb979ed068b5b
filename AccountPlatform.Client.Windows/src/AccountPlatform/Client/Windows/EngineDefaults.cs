namespace AccountPlatform.Client.Windows;

/// <summary>
/// Storage purposes of the per-user product session and OpenID Connect state, removed at sign-out
/// together with the token set.
/// </summary>
public static class EngineDefaults
{
    public const string ProductSessionStorageKey = "product-session";

    public const string OidcStateStorageKey = "oidc-state";
}
