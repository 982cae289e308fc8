/*
 * Holds one RSA public key as a constant string, in the XML key-value format with Modulus and
 * Exponent elements.
 */
using System.Windows.Forms;

/// <summary>Release-update trust constants. Public key only.</summary>
internal static class UpdateTrust
{
    /// <summary>
    /// With only Modulus and Exponent present, a key loaded from this text can verify signatures
    /// but not sign, and any edit changes which signatures pass.
    /// </summary>
    internal const string PublicKey =
        "<RSAKeyValue><Modulus>xZw+L7xAJbC571i/McuCyqJhJoLGWS9w558J96hpgZXy8pQ0aAwfR3H8bTsm5tXARzPTNjNFW48x6Xtb81KrxRffDaTjGEeiAbbrC6U25LMl38Ty4f6HKAVp9HnZAWFMvdohIr1y+Y0NaSERaA0yQCsL9J0VhEKMuLqelRlANDywTToyT3E1ru00usG/lJrLwIDStMMa1LihVPoIOtRp+zxma6UHaj8zVYsyWq/nBi8aLjxMuge+U71MaX8rwiTfN/q5g/MzKm1Hoxt8qe5rf0LcsjTnCNwfrSX59VcMDnP/Uk0Yy+9425f3VN4J2S088PTxVigTndogCGyU61nh8v9LrcTrfMNUZtA4cGfTemZZ+7rLWXdCfNo4n3eXZ6ZCeAWFHHES3Q9bEg6c3m3uMG2BcRgtAKp/Q4HE2cFeibxh3QrCreG1vIXqx/DCiWGHgbRG4KRcQsYwNjYHIXfV6GCwZs6WiZMacZgB9sAUBWINNTaTOA5QB9tVy4RA/SWb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
