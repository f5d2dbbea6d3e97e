// Stand-in: .NET 5+ members that net48 and Mono lack, used by the logbook data layer
// (C# 14 extension members), so the project's calls stay as written.
namespace System.Security.Cryptography
{
    public static class HashShims
    {
        extension(MD5)
        {
            public static byte[] HashData(byte[] source)
            {
                using var md5 = MD5.Create();
                return md5.ComputeHash(source);
            }
        }
    }
}
