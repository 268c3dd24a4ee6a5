namespace Oblerio;

public enum SignInProvider { Google, Apple }

/// <summary>The signed-in user's bearer token: set by SignIn, read per request by Api, cleared on a 401.</summary>
public static class Session
{
    public static string? Token { get; set; }
}
