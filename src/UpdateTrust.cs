/*
 * Holds the RSA public key in the XML form that RSA.FromXmlString reads, with base64 Modulus and
 * Exponent elements. Signatures checked against it can only have been made with the matching
 * private key.
 */
namespace CalnoTra.Launcher
{
    /// <summary>The one canonical release-signing key, public half.</summary>
    internal static class UpdateTrust
    {
        internal const string PublicKeyXml =
            "<RSAKeyValue><Modulus>qutCz0701OxgfPV7zVEJ4Y3hgqiIA0PiVSjDWjo5/7f6+iL0EHKE+IWU/A0nKiG3w+49RfZfl1MSJhDWFvn8JWsQWePSDS/qjt/z4s5egPBCIYoPFzu79oglSJg1rhntOef/wgxn0rQJuh/AJaaSoKYX3d/PZ9C1MGBt5WDRoKOwLwmUvF8eleDWnK0CH2zFnyDXEXfa2fw9O+0Jz1QjMxRlJhHEq6hP0oq3MHm7xKGUAVYCfapx3PlsST1/CWtxIJEN6kVkMbOtrz5kzZ2s78DiARg7B517ueZnpJNkuPibaQH9jPz1tnD572PmPq4gVGPPLm9Lm3NspTZSADc2LhQfuns8dhWzOa+xe6Ix0ySzSpVCLP7UKRF05Ey8KIpWIcXXuQQmgQVe3By8DiQ3dZw++HU90bQhBBbuJ1lzyOw97GcoWs91EwU9Gb2UZ1/WoNCRV36+q0QKOS3Y+C4CaTI5SRF0ItoEcKjhSVrSnvzQzCLr31RMtZNJUnyuRmCz</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
