/// <summary>
/// Holds the RSA public key that VerifiedRelease imports to check release signatures, as base64
/// modulus and exponent strings, along with a target name constant. Changing the modulus changes
/// which signed releases are accepted.
/// </summary>
internal static class ReleaseKey
{
    public const string Target = "production";
    public const string Modulus = "0152zL01Mp7wISE15/ltnLSkOT15zrjcrqYDOSK/GRRp0tCo3ZzT0h4q/WbEfwIsIZ3AJDuUcH3rqFlnJ0mvrSX0Nvr2wT9qacnZaYjQ1g+sY1mYbqC9CgxWGc9dL5sfbbE4p7A1x5+uEudS6+VpDECaADZrOBZrskuYVnv8hyqDcIfb61txhVVCri575CwjmlBSvRWYZDzNBR1PJp95p4IcITyJiCOAFTtdAP+iPjBJZjPJTKzPKrV1jjgmtVAAlkZDzfKZCT+7BzO5G+LIpWGpfG8DBqeUxYDXzidV7uMmatxhYTfyl++J5p08uxMMXtwEC2zu9DA6P0ejqfQkVtvC1QggSZS1hbWrCF31FmecAuY1vQlHXPPP+Xmwa/aCDhC0aUumvPNQWEutWzvUwhve2okmPpNsMJSHtn5wLuMPD/Tc7oWEipi9tMhz6YwMonuxEYKWJiPqrXRM2Wt6KCtOOmWgnqphlTI1FWP05Dxx9CI6lIccP9W28so11Tvx";
    public const string Exponent = "AQAB";
}
