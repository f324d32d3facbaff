using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace AllaVia.Store;
internal static class AccessPasswords {
internal const int Iterations = 600000;
internal static void Validate(string password, PasswordRules rules) {
rules.Validate();
if (password.Length<rules.MinimumLength || password.Length>256 || string.IsNullOrWhiteSpace(password)) throw new InvalidStoreCommandException($"This shop requires {rules.MinimumLength} to 256 characters. A password cannot be blank or only spaces.");
if (rules.RequireLettersAndNumbers && (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))) throw new InvalidStoreCommandException("This shop requires at least one letter and one number. Symbols and mixed case are optional.");
}
internal static string Hash(string password) {
// Only length and blankness are enforced here; shop rules need a separate Validate call.
Validate(password,new PasswordRules(1,false));
byte[] salt=RandomNumberGenerator.GetBytes(16);
byte[] hash=Rfc2898DeriveBytes.Pbkdf2(password,salt,Iterations,HashAlgorithmName.SHA256,32);
return $"pbkdf2-sha256:{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
}
internal static bool Verify(string password, string digest) {
// Hash never accepts over 256 characters, so longer input cannot match and skips the costly
// derivation.
if (password.Length>256) return false;
var parts=digest.Split(':');
// Stored counts below Iterations or above 2,000,000 fail, so raising the constant rejects older
// digests and cannot be pushed to huge work.
if(parts.Length!=4 || parts[0]!="pbkdf2-sha256" || !int.TryParse(parts[1],out int iterations) || iterations<Iterations || iterations>2000000) return false;
try { byte[] salt=Convert.FromBase64String(parts[2]), expected=Convert.FromBase64String(parts[3]);
return salt.Length==16 && expected.Length==32 && CryptographicOperations.FixedTimeEquals(expected,Rfc2898DeriveBytes.Pbkdf2(password,salt,iterations,HashAlgorithmName.SHA256,32));
} catch(FormatException) { return false; }
}
internal static string Subject(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
/// <summary>
/// Dashes, outer spaces and case are ignored; exactly 64 hex digits must remain.
/// </summary>
internal static string RecoveryHash(string code) { string normalized=code.Replace("-","").Trim().ToUpperInvariant(); if(normalized.Length!=64 || !normalized.All(Uri.IsHexDigit)) throw new InvalidStoreCommandException("The recovery code is invalid."); return Subject(normalized); }
}
