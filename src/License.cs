using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
namespace DrateZa
{
	public class License
	{
		public int numberOfComputers = 1;
	private string publicKeyXmlString =
"<RSAKeyValue><Modulus>1dSMViAGUEJB8PsYaZgKTNvzpbw/x2fXzkN9nhpNDvrFc4vdVoTN8+9v5lZw6W+sSHbFW6CpeoqJSahAF6IeGRCVQwORy5Xb2TSLk8WKoDZup+Umcg9r9Bw9Ny9UqrQRobNz7zbep9Owg+NkLusR/lCJzczL4u3nWAGU74Ra+nDtqnvAah3Rujn4yvL1NIlWfeZ1TIa5KrY/ymETHKQw/+lUdCUx3Rsat8vam60ESpoIwQFnLAig1j+Q9LKDnc+B+Jm4rlPnfHLiQRlV+C4d1Dx4kc92whhTX9pm0D9X+syZOGKjuNkLqDhVDFQEYGy5Ab6VFxGlsVdPIQMCyrU4ALSVww80lssfyIwwpUU7jzbQww5nPB5/VrOVONuCO0D12/2NgvZ9xCWDnPiSI1VGGgM3CRKXqMlyv5Wn7Azd05VnzCbZ6RX7eHca5NBDmEOWC0QcgUR3G4eEtEYKcQKZswaZW5OMxQYqfD6zzcY39R5WtBmeZqMfvTbYXqY3nJrBwlogLXTSSLrMN1LJ5tTLW9mtqwS1HjF9zLqGtgwQvZjh0FWlQ7XMUMOPFybfmL6zCPju4vXzG3iblXO5YLFLzzBwy2yujWx84PgPp2wwBdbP5/bpwYmmEyOIwkqSzaCUiZZXP6rxrX4jektgYKsmv/fd+5dRLanK2ui7HtoMMEk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		public string name;
		public string company;
		public string email;
		public string address;
		public string zipCode;
		public string city;
		public string country;
		public DateTime licenseStartTime;
		public DateTime licenseExpiryTime;
		private string licenseXmlPath;
		private bool licenseIsValid;
		RSACryptoServiceProvider publicKey;

		public bool ReadLicenseFile(string licenseXmlPath, out License license, bool isAtStartup)
		{
			this.licenseXmlPath = Path.Combine(licenseXmlPath);
			try
			{
				license = new License();
				XmlDocument xdoc = new XmlDocument();
				// No resolver, so DTDs and external entities in the licence file are never
				// fetched.
				xdoc.XmlResolver = null;
				// Whitespace must stay exactly as signed, or the digest changes and CheckSignature
				// fails.
				xdoc.PreserveWhitespace = true;
				xdoc.Load(this.licenseXmlPath);
				
				publicKey = new RSACryptoServiceProvider(); 
				publicKey.FromXmlString(publicKeyXmlString);
				// VerifyXml throws rather than returning false on a bad signature, so an invalid
				// or unsigned file normally ends in the catch block below.
				if (VerifyXml(xdoc, publicKey)==true){

					XmlSerializer s = new XmlSerializer(typeof(License));
					using (XmlNodeReader sr = new XmlNodeReader(xdoc))
					{
						// Deserialization runs only after the signature check, so these fields
						// come from signed content; licenseIsValid is private and never
						// serialized, so it stays false until set here.
						license = (License)s.Deserialize(sr);
					}
					// Compared in local time; an expiry equal to now still counts as valid.
					if (license.licenseExpiryTime < DateTime.Now)
					{
						license.licenseIsValid = false;
						// Thrown so the catch below logs the expiry and hands back an empty,
						// invalid licence.
						throw new Exception("License has expired!");
					}
					else
					{
						license.licenseIsValid = true;
						return true;
					}

				}
				else
				{
					license.licenseIsValid = false;
					return false;
				}
			}
		 
			catch (Exception err)
			{
				Log.log.Error(err.Message);
				Log.log.Error(err.ToString());
				// The out parameter is replaced with a blank licence, so callers never see partly
				// loaded details.
				license = new License();
				license.licenseIsValid = false;
				 
				return false;
			}
		}

		public bool isValid() { return licenseIsValid; }

		/// <summary>
		/// Verify the signature of an XML file and return the result.

		/// /https://docs.microsoft.com/en-us/dotnet/standard/security/how-to-verify-the-digital-signatures-of-xml-documents
		/// </summary>
		private bool VerifyXml(XmlDocument Doc, RSA Key)
		{
			try
			{
				// Check arguments.
				
				if (Doc == null)

					throw new ArgumentException("Doc");

				if (Key == null)

					throw new ArgumentException("Key");

				 
				// Create a new SignedXml object and pass it

				// the XML document class.

				SignedXml signedXml = new SignedXml(Doc);

			 


				// Find the "Signature" node and create a new

				// XmlNodeList object.

				XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");



				// Throw an exception if no signature was found.

				if (nodeList.Count <= 0)

				{

					throw new CryptographicException("Verification failed: No Signature was found in the document.");

				}



				// This example only supports one signature for

				// the entire XML document.  Throw an exception 

				// if more than one signature was found.

				if (nodeList.Count >= 2)

				{

					throw new CryptographicException("Verification failed: More that one signature was found for the document.");

				}



				// Load the first <signature> node.  
				signedXml.LoadXml((XmlElement)nodeList[0]);



				// Check the signature and return the result.
				bool isValid = signedXml.CheckSignature(Key);
				// CheckSignature only proves the signed references; the whole-document check that
				// follows is still needed.
				if (isValid == false)
					throw new Exception("License signature is not valid!");

				// The signature must cover the whole document.
				if (!ReferencesWholeDocument(signedXml))
					throw new CryptographicException("Verification failed: The signature does not cover the whole document.");

				return isValid;

			}
			catch (Exception err)
			{
				Log.log.Error(err.Message);
				Log.log.Error(err.ToString());
				// Rethrown for the caller to handle, after logging it here.
				throw err;
			}
		}

		private static bool ReferencesWholeDocument(SignedXml signedXml)
		{
			var references = signedXml.SignedInfo.References;
			// Only same-document references (Uri "") are accepted, so a signature over a fragment
			// or external resource fails; an empty reference list also fails.
			return references.Count > 0 && references.Cast<Reference>().All(r => r.Uri == "");
		}

		private bool verifySignature(string licenseFileName, RSACryptoServiceProvider publicKey)
		{
			try
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.XmlResolver = null;
				// Sets the attribute preserveWhitespace on the XML document to true.
				xdoc.PreserveWhitespace = true;

				// Loads the XML document from the specified path.
				xdoc.Load(licenseFileName);

				// Verifies the signature of the signed XML.
				if (VerifyXml(xdoc, publicKey) == true)
					return true;
				else
					return false;



			}
			catch (Exception err)
			{
				Log.log.Error(err.Message);
				Log.log.Error(err.ToString());
				throw err;
			}
		}

		
		/// <summary>
		/// True if expiry falls before now plus the given days; e.g. expiry in 5 days with days =
		/// 30 returns true, and an expired licence returns true for any non-negative days.
		/// </summary>
		public bool CheckIfLicenseExpire(int days)
		{
			// Both sides are converted to UTC so a local or unspecified expiry compares on the
			// same clock.
			DateTime time = this.licenseExpiryTime.ToUniversalTime();
			DateTime date1 = DateTime.Now;
			date1 = date1.AddDays(days);
			DateTime date2 = date1.ToUniversalTime();
			if (time < date2)
				return true;
			else
				return false;
		}
		
	}
}
