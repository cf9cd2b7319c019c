/*
 * Hashes a password with BCrypt under a newly generated salt, which is embedded in the result.
 */
namespace SC.Common
{
    public static class Hash
    {
        public static string BCryptWithSalt(string plainText)
        {
            return BCrypt.Net.BCrypt.HashPassword(plainText, BCrypt.Net.BCrypt.GenerateSalt());
        }
    }
}
