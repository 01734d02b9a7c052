/*
 * Turns update metadata JSON into an UpdateManifest only after checking its shape and its
 * signature. The object must have exactly six keys, schema 1, a three-part version, the single
 * download address built from that version, a size within bounds and a lowercase SHA-256 digest.
 * The signature is RSA with SHA-256 over a newline-separated text rebuilt from those values, and
 * it is checked against the public key passed in as XML. Parsing and validation failures become
 * InvalidDataException, and the accepted JSON is kept in Json.
 */
namespace CalnoTra.Launcher
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using System.Text.RegularExpressions;
	using System.Text;
	using System.Web.Script.Serialization;
	internal sealed class UpdateManifest
	{
		internal string VersionText { get; private set; }
		internal Version Version { get; private set; }
		internal Uri Url { get; private set; }
		internal long Bytes { get; private set; }
		internal string Sha256 { get; private set; }
		internal string Signature { get; private set; }
		internal string Json { get; private set; }
		/// <summary>
		/// A Version made with fewer parts reports Build or Revision as -1, so both are raised to 0
		/// first. Otherwise a release of 1.3.0 would compare greater than a current version of 1.3
		/// and offer an update to itself.
		/// </summary>
		internal bool IsNewerThan(Version current)
		{
			Version normalized = new Version(current.Major, current.Minor,
				Math.Max(0, current.Build), Math.Max(0, current.Revision));
			return Version.CompareTo(normalized) > 0;
		}
		internal static UpdateManifest ParseAndVerify(string json, string publicKeyXml)
		{
			try
			{
				// The 16384-character cap is checked before parsing and is also set as
				// MaxJsonLength, so oversized input is refused without being deserialized.
				if (String.IsNullOrWhiteSpace(json) || json.Length > 16384)
				{
					throw Invalid();
				}
				Dictionary<string, object> values = new JavaScriptSerializer
				{
					MaxJsonLength = 16384
				}.Deserialize<Dictionary<string, object>>(json);
				// Requiring exactly six keys refuses a seventh key, even an unknown one, which the
				// signed text would not cover.
				if (values == null || values.Count != 6 || !values.ContainsKey("schema") ||
					!(values["schema"] is int) || (int)values["schema"] != 1)
				{
					throw Invalid();
				}
				string versionText = Text(values, "version");
				string url = Text(values, "url");
				string digest = Text(values, "sha256");
				string signature = Text(values, "signature");
				// Each part is 0 or up to five digits with no leading zero, so 1.03.0 is refused
				// and each version has only one accepted spelling.
				if (!Regex.IsMatch(versionText, @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$"))
				{
					throw Invalid();
				}
				Version release;
				// The regex still lets 99999 through, so parts above 65534 are refused here,
				// within the range assembly version parts allow, since VerifyExecutable later
				// compares against one.
				if (!Version.TryParse(versionText, out release) || release.Major > 65534 ||
					release.Minor > 65534 || release.Build > 65534)
				{
					throw Invalid();
				}
				// The address must equal the fixed prefix plus the version text exactly, so a
				// signed manifest cannot point anywhere else.
				if (!String.Equals(url, "https://calnotra.example/downloads/calnotra-launcher-" +
					versionText + ".exe", StringComparison.Ordinal))
				{
					throw Invalid();
				}
				if (!Regex.IsMatch(digest, "^[0-9a-f]{64}$"))
				{
					throw Invalid();
				}
				object rawBytes;
				// The serializer yields int for small numbers and long for larger ones, so a
				// decimal or string size is refused.
				if (!values.TryGetValue("bytes", out rawBytes) || !(rawBytes is int) && !(rawBytes is long))
				{
					throw Invalid();
				}
				long bytes = Convert.ToInt64(rawBytes, System.Globalization.CultureInfo.InvariantCulture);
				// Accepts sizes from 4096 bytes up to 512 MiB.
				if (bytes < 4096 || bytes > 536870912)
				{
					throw Invalid();
				}
				// Invalid Base64 throws FormatException, which the catch below turns into
				// InvalidDataException.
				byte[] rawSignature = Convert.FromBase64String(signature);
				// The signed text is a fixed header, the schema number and each value, each on its
				// own line ending in a newline. The size is written with the invariant culture, so
				// the text does not depend on the machine's number format.
				string canonical = "CalnoTraLauncherUpdate\n1\n" + versionText + "\n" + url + "\n" +
					bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + digest + "\n";
				using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
				{
					// Keeps the imported public key from being stored in a machine key container.
					provider.PersistKeyInCsp = false;
					provider.FromXmlString(publicKeyXml);
					// The signature must be exactly one key size long, 256 bytes for a 2048-bit
					// key, before VerifyData is tried.
					if (rawSignature.Length != provider.KeySize / 8 ||
						!provider.VerifyData(Encoding.UTF8.GetBytes(canonical),
							CryptoConfig.MapNameToOID("SHA256"), rawSignature))
					{
						throw Invalid();
					}
				}
				return new UpdateManifest
				{
					VersionText = versionText,
					Version = new Version(release.Major, release.Minor, release.Build, 0),
					Url = new Uri(url, UriKind.Absolute),
					Bytes = bytes,
					Sha256 = digest,
					Signature = signature,
					Json = json
				};
			}
			catch (InvalidDataException) { throw; }
			catch (Exception exception)
			{
				// Only the exception types that bad input raises in parsing and verification are
				// wrapped. Any other exception propagates unchanged.
				if (exception is ArgumentException || exception is InvalidOperationException ||
					exception is FormatException || exception is CryptographicException ||
					exception is OverflowException)
				{
					throw new InvalidDataException("The launcher update metadata is not valid.", exception);
				}
				throw;
			}
		}
		/// <summary>
		/// A missing key, a non-string value or an empty string all count as invalid, so callers
		/// always get a non-empty string.
		/// </summary>
		static string Text(Dictionary<string, object> values, string name)
		{
			object value;
			if (!values.TryGetValue(name, out value) || !(value is string) || ((string)value).Length == 0)
			{
				throw Invalid();
			}
			return (string)value;
		}
		static InvalidDataException Invalid()
		{
			return new InvalidDataException("The launcher update metadata is not valid.");
		}
	}
}
