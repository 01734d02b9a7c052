/*
 * Checks a downloaded launcher update against its verified manifest. Verify compares the file's
 * length and its lowercase hexadecimal SHA-256 with the manifest's Bytes and Sha256, and
 * VerifyExecutable reads the assembly name to confirm its version equals the manifest version. The
 * read and format failures both methods catch are rethrown as InvalidDataException, so callers
 * handle one exception type for a bad update.
 */
namespace CalnoTra.Launcher
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Security.Cryptography;
	internal static class UpdateFile
	{
		/// <summary>
		/// Produces the same lowercase 64-character hex form that Verify compares and the manifest
		/// requires.
		/// </summary>
		internal static string Digest(string file)
		{
			using (Stream input = File.OpenRead(file))
			using (SHA256 hash = SHA256.Create())
			{
				return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
			}
		}
		internal static void VerifyExecutable(string file, UpdateManifest release)
		{
			try
			{
				Version version = AssemblyName.GetAssemblyName(file).Version;
				if (version == null || version != release.Version)
				{
					throw new InvalidDataException("The update executable has a different version.");
				}
			}
			catch (BadImageFormatException exception)
			{
				throw new InvalidDataException("The update is not a valid launcher executable.", exception);
			}
			catch (IOException exception)
			{
				throw new InvalidDataException("The update executable could not be read.", exception);
			}
		}
		internal static void Verify(string file, UpdateManifest release)
		{
			try
			{
				using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// The length is checked first, so a truncated download fails without the whole
					// file being hashed.
					if (input.Length != release.Bytes)
					{
						throw new InvalidDataException("The update download is incomplete.");
					}
					using (SHA256 hash = SHA256.Create())
					{
						string actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
						if (!String.Equals(actual, release.Sha256, StringComparison.Ordinal))
						{
							throw new InvalidDataException("The update download could not be verified.");
						}
					}
				}
			}
			catch (InvalidDataException) { throw; }
			catch (IOException exception)
			{
				throw new InvalidDataException("The update download could not be read.", exception);
			}
		}
	}
}
