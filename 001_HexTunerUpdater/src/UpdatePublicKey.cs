using System;
using System.IO;
using System.Text;

namespace HexTuner.Updater
{
    /// <summary>
    /// The release-signing key that Setup places at bootstrap/hex-tuner-update-public-key.json: a
    /// flat JSON object with exactly kid, iss and aud (the values a manifest must carry) and the
    /// RSA modulus n and public exponent e, base64url without padding.
    /// </summary>
    public sealed class UpdatePublicKey
    {
        private const int MaximumFileBytes = 32 * 1024;

        public string KeyId { get; internal set; }
        public string Issuer { get; internal set; }
        public string Audience { get; internal set; }
        public byte[] Modulus { get; internal set; }
        public byte[] Exponent { get; internal set; }

        public static UpdatePublicKey Load(string path)
        {
            try
            {
                FileInfo info = new FileInfo(Path.GetFullPath(path));
                if (!info.Exists || info.Length > MaximumFileBytes)
                {
                    throw new UpdaterException(UpdaterError.Configuration, "The update public key file is missing or oversized.");
                }
                FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(info.FullName, new UTF8Encoding(false, true)), MaximumFileBytes);
                document.RequireOnly("kid", "iss", "aud", "n", "e");
                // The lengths match the manifest claims these values are compared with. The
                // modulus limit matches the verifier's 2048-byte signature limit.
                return new UpdatePublicKey
                {
                    KeyId = document.RequireString("kid", 128),
                    Issuer = document.RequireString("iss", 256),
                    Audience = document.RequireString("aud", 256),
                    Modulus = Base64Url.DecodeStrict(document.RequireString("n", 4096), 2048),
                    Exponent = Base64Url.DecodeStrict(document.RequireString("e", 16), 8)
                };
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.Configuration, "The update public key is invalid.", exception);
            }
        }
    }
}
