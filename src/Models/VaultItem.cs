/*
 * Stored form of a vault entry: only the password is encrypted, kept as ciphertext, nonce and tag
 * strings, while the title, username, URL, category and notes stay readable. This is why callers
 * can find an item by title without the key.
 */
using System;

namespace PasswordKeeper.Core.Models;

public class VaultItem
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string CiphertextPassword { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
