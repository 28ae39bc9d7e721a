using System.Security.Cryptography;

namespace Dallevo.Core.Container;

/// <summary>
/// Wraps the archive's key and password with one fixed RSA-2048 key pair that ships with the
/// library, so an archive written in one run opens in the next. Each blob is 256 bytes, the size
/// that VERSION 2.1 archives store raw.
/// </summary>
public static class RSAHelper
{
    private const string KeyPem = """
-----BEGIN RSA PRIVATE KEY-----
MIIEowIBAAKCAQEAnUZ5wpM4dg29+vgLmaofDp8P9pnnKHCNgPTFqUAZXp/WkGX6
HbdbrEBUNn7VMJsv/9QvNjCt0/NA4RuIIJV1YAQVQmTiC+wEeUX5F8OTGofurxq8
G9kS8WZfo3fnTm19P+eXKyfu0YUp0AkX0zAE0UnKqwRDbOxWp04V5PA3u25n1cJJ
hYDOER66xKRblFHfNi9LRnlCTK9cRZkqpkPsfleo0bQd1ANDfP6zD3ExDWyDTQkd
vEvfddKZeqUZp/VWAP8+9tNRUZ13rUxiiRLdwqrASEM/May+e6xdtvxXUHhFXcB5
Ho2U/12OuaMWnrUxvgkMkET+KjIGsnI4L5QsIwIDAQABAoIBAA5hKzDHFRp2FzCj
DSx3iW9ky6jYWXIxGD76IjhfS/KC2rNJH50n7pHJL+nrnsJa7gCN/eMOgFYon331
bnTMNXcZ6HexkZlVcvNDmoq5rvF2DDSmVRyWtEyt94CSretVx2XYXtHrTMKLUk9b
BXqhoU8hWA5azW9gDGwvj4DnFbFlOgEZvZlK5zxdIjlkN/3wSNprDZXJH2/E3dki
vUVxCzCdH0hvyVpbcgZR2WZ21lOweylcZDUp2wUAXRLTv7u0Iomd0jbP/oIAYTMN
dSr3thXyWtQOUEpHlgZeI4TLmlepNEKQ8tad3MT4TmO5/7JgUrWhsk14zJtV7dqZ
4ArDloECgYEA1ylt/5sm/jaL67HkAX+sc/iwXxWKQwDvVseX2+3wWJp4YCKznZDP
3GAmvNRz1asGfN6VIIXZhlb7Qu/DvyKM2rDnqK0EINxn2FccP/nsPg37s3XSdztN
roJw2LkUJQZ/UjBt34sLMgcC5tdB2n4lerck4LStdiCNVhPdIJAI3CsCgYEAuyBg
phGilyXsE357QFqze99WP+TFE2xgw5y9s4pBxxZxkvTERQqZwJYDYYnuzBEaifEJ
HO7A86hwB3Px/etwE4FLYBZyVk+pAqaQ2hTseYaGAJXlJT7V/fI4BWEQOPw8HWXW
TLE3DGBiCBi1KzFO5kf8GW/LvH8cQ+hrn3UB2+kCgYB4fCevudc1BaCGxJ/UQwV0
D6/cHvjEmpJr+urL6krrotyDoQsJ0dzEIEew+BtBbDr+07mYc7uiobSkABWSQ6uy
jtu6teAY8rNoDyevn6kt+rCXBwRrZhcTANJmWgWw0hmcEaiFRJxpUEnMsH+c9YTR
WhtZhXOZMZNTv13VbTK47wKBgDnRCiulfUAINoXbaYd7vsMCQWria0XSEZ++2RoV
GLfDpnnKaK4QVWscrpS/gmnIyxNdxvwKhNGD9IFJALb8vJc6NqjMpq0mVcj83/qR
xnLR7qtVpQQ6AvJAmbCHyfRhcs1+fpUZmDGZwhBQWgGrbX5XNXxCf4eRGpGcyUvu
YhGpAoGBAJVoPSScCue4Yhqr442R63MOfJyVTYEeIzbu9yZUAiP4mQXBFRVRJzKU
+TvylEZPmFamgdG98eoNAWXi24YQmayWoBaS5O1uyHxXDXBHQOllknXKrkSXaEJm
28LKmPdt6aNAbN+M90JHxxTmYDQzBgH0/strMOqSriefKto+NsH4
-----END RSA PRIVATE KEY-----
""";

    public static byte[] EncryptRsaKey(byte[] data)
    {
        using var rsa = Load();
        return rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256);
    }

    public static byte[] DecryptRsaKey(byte[] data)
    {
        using var rsa = Load();
        return rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA256);
    }

    private static RSA Load()
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(KeyPem);
        return rsa;
    }
}
