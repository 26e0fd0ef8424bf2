namespace RenroRix.Services;

/// <summary>The signed-in account as the PC business service reports it.</summary>
public sealed record LoginInfo
{
    public bool IsLoggedIn { get; set; }

    public string? Nickname { get; set; }

    public string? AvatarUrl { get; set; }

    public string? UserId { get; set; }
}
