namespace ALDENO.Services.Abstractions;

/// <summary>
/// Hashes and verifies user passwords.
/// </summary>
public interface IPasswordHasher {
    /// <summary>Creates a salted password hash.</summary>
    string Hash(string password);

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="password"/> matches the stored <paramref name="hash"/>.
    /// </summary>
    bool Verify(string password, string hash);
}
