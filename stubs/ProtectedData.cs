// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which Linux lacks. Only the
// members AllaVia calls (DueReminderState, the Sample Shop's ownership file). Data is sealed with
// AES-GCM under a random 256-bit key kept in the user's profile folder (~/.allavia-dpapi/key, mode
// 0600, made on first use), so only that user can unprotect it; optional entropy is bound in as
// associated data.
using System.Text;

namespace System.Security.Cryptography
{
    /// <summary>
    /// Only CurrentUser is declared here; the library's enum also has LocalMachine, which this stub
    /// cannot express.
    /// </summary>
    public enum DataProtectionScope
    {
        CurrentUser
    }

    public static class ProtectedData
    {
        private static readonly byte[] Header = "AVDP1"u8.ToArray();
        private const int NonceSize = 12, TagSize = 16, KeySize = 32;
        private static readonly object KeyLock = new();

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            byte[] key = LoadKey(scope, create: true);
            try
            {
                // The output layout is this stub's own, so blobs made here and blobs made by
                // Windows DPAPI cannot be unprotected by the other.
                var result = new byte[Header.Length + NonceSize + TagSize + userData.Length];
                Header.CopyTo(result, 0);
                var nonce = result.AsSpan(Header.Length, NonceSize);
                RandomNumberGenerator.Fill(nonce);
                var tag = result.AsSpan(Header.Length + NonceSize, TagSize);
                var cipher = result.AsSpan(Header.Length + NonceSize + TagSize);
                using var aes = new AesGcm(key, TagSize);
                aes.Encrypt(nonce, userData, cipher, tag, AssociatedData(scope, optionalEntropy));
                return result;
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < Header.Length + NonceSize + TagSize ||
                !encryptedData.AsSpan(0, Header.Length).SequenceEqual(Header))
                throw new CryptographicException("The data is not protected data of this user.");
            byte[] key = LoadKey(scope, create: false);
            try
            {
                var nonce = encryptedData.AsSpan(Header.Length, NonceSize);
                var tag = encryptedData.AsSpan(Header.Length + NonceSize, TagSize);
                var cipher = encryptedData.AsSpan(Header.Length + NonceSize + TagSize);
                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(key, TagSize);
                // A wrong key, wrong entropy or any changed byte fails the tag check with
                // AuthenticationTagMismatchException, a CryptographicException.
                aes.Decrypt(nonce, cipher, tag, plain, AssociatedData(scope, optionalEntropy));
                return plain;
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }

        private static byte[] AssociatedData(DataProtectionScope scope, byte[]? entropy) =>
            [.. Encoding.ASCII.GetBytes(scope.ToString() + ":"), .. entropy ?? []];

        private static string KeyDirectory(DataProtectionScope scope) => scope == DataProtectionScope.CurrentUser
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".allavia-dpapi")
            : throw new ArgumentOutOfRangeException(nameof(scope));

        private static byte[] LoadKey(DataProtectionScope scope, bool create)
        {
            string directory = KeyDirectory(scope);
            string path = Path.Combine(directory, "key");
            lock (KeyLock)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        if (!create) throw new CryptographicException("No protection key exists for this account.");
                        MakeKey(directory, path);
                    }
                    if ((File.GetUnixFileMode(path) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
                        UnixFileMode.OtherRead | UnixFileMode.OtherWrite)) != 0)
                        throw new CryptographicException("The protection key is readable by other accounts.");
                    byte[] key = File.ReadAllBytes(path);
                    if (key.Length != KeySize) throw new CryptographicException("The protection key is damaged.");
                    return key;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    throw new CryptographicException("The protection key could not be read.", exception);
                }
            }
        }

        private static void MakeKey(string directory, string path)
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            byte[] key = RandomNumberGenerator.GetBytes(KeySize);
            string temp = Path.Combine(directory, "key-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                };
                using (var stream = new FileStream(temp, options))
                {
                    stream.Write(key);
                    stream.Flush(flushToDisk: true);
                }
                // Another process may have made the key meanwhile: the first one made stays.
                try { File.Move(temp, path, overwrite: false); }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                File.Delete(temp);
            }
        }
    }
}
