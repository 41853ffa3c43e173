namespace Evlatia.Charon.Client.Models;

public sealed record UserSub(string Sub);

public sealed record UserName(string Name);

/// <summary>
/// Two users are the same user when their subs match, whatever else differs.
/// </summary>
public sealed record User(UserSub Sub, UserName Name, string? AvatarBlobId, bool IsOwner = false)
{
    public bool Equals(User? other) => other is not null && Sub == other.Sub;

    public override int GetHashCode() => Sub.GetHashCode();
}

public sealed record SetClientConfigRequest(string Json);

/// <summary>
/// Asks for an upload ticket of the given size; FolderName and FileName may be left out.
/// </summary>
public sealed record PrepareUploadRequest(long FileSizeBytes, string? FolderName, string? FileName)
{
    public PrepareUploadRequest(long fileSizeBytes, string? fileName) : this(fileSizeBytes, null, fileName) { }
}

public sealed record PrepareUploadResponse(
    string StableUrl,
    string UploadUrl,
    string Method,
    IReadOnlyDictionary<string, string> RequiredHeaders);
