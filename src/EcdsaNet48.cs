#if NETFRAMEWORK
namespace System.Security.Cryptography;

/// <summary>
/// .NET Framework 4.8 lacks the SubjectPublicKeyInfo import and DER signatures that ProfileCodec
/// uses; these fill them for the P-256 key it embeds.
/// </summary>
internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

internal static class EcdsaNet48
{
    public static void ImportSubjectPublicKeyInfo(this ECDsa key, byte[] source, out int bytesRead)
    {
        // A P-256 key info ends with the uncompressed point: 0x04, then X and Y of 32 bytes each.
        byte[] point = source.Skip(source.Length - 64).ToArray();
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point.Take(32).ToArray(), Y = point.Skip(32).ToArray() },
        });
        bytesRead = source.Length;
    }

    public static bool VerifyData(
        this ECDsa key,
        byte[] data,
        byte[] signature,
        HashAlgorithmName hashAlgorithm,
        DSASignatureFormat signatureFormat
    )
    {
        if (signatureFormat == DSASignatureFormat.Rfc3279DerSequence)
        {
            // SEQUENCE { INTEGER r, INTEGER s } becomes r‖s, each left-padded to 32 bytes.
            int offset = signature.Length > 1 && signature[1] == 0x81 ? 3 : 2;
            List<byte> fixedFields = [];
            for (int field = 0; field < 2; field++)
            {
                if (offset + 2 > signature.Length || signature[offset] != 0x02) return false;
                int length = signature[offset + 1];
                byte[] value = signature.Skip(offset + 2).Take(length).SkipWhile(b => b == 0).ToArray();
                if (value.Length > 32) return false;
                fixedFields.AddRange(new byte[32 - value.Length].Concat(value));
                offset += 2 + length;
            }
            signature = fixedFields.ToArray();
        }
        return key.VerifyData(data, signature, hashAlgorithm);
    }
}
#endif
