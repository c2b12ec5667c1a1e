/*
 * Implements a .NET component license provider that reads signed license records from an XML file
 * in the application's startup folder and hands a license object to the component licensing
 * system. GetLicense loads the file, picks the record whose Type attribute matches the requested
 * type's full name, checks that record's RSA signature, and for records with an Expires node shows
 * a trial dialog once. LoadLicense and SaveLicense read and write the same XML shape. The static
 * helpers convert between byte arrays and the lowercase hex text stored in the Hash, Modulus and
 * Exponent nodes. The Licenses collection and the licenseCached flag carry state between calls.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace SybeLor.Licensing
{
	public class EnterpriseLicenseConstants
	{
		public const string LicenseFile = "License.lic";
		public const string Signature = "Renberel.Licensing";
	}

	public class EnterpriseLicenseProvider : LicenseProvider 
	{
		public LicenseCollection Licenses = new LicenseCollection();
		
		private Type licensingType;
		private object licensingObject;
		/// <summary>
		/// Set after the trial dialog is accepted or after a failed verification, so the file is
		/// not reloaded and the dialog is not shown again; it stays false after a successful
		/// non-trial license.
		/// </summary>
		private bool licenseCached;

		public EnterpriseLicenseProvider()
		{
		}
		
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			try
			{
				if (!licenseCached)
				{
					LoadLicense(Application.StartupPath + "\\" + EnterpriseLicenseConstants.LicenseFile);
				}
				// VerifyLicense and the lookups below read licensingType, so it must be assigned
				// before they run.
				licensingType = type;
				licensingObject = instance;
				if (VerifyLicense())
				{
					LicenseArgs args = new LicenseArgs();
					args.IsTrial = false;
					args.Expires = DateTime.MaxValue;
					args.TotalServers = 0;
		
					LicenseNodeCollection nodes = Licenses.FindByType(licensingType);
					// An Expires node marks the record as a trial, and only then are Expires and
					// the optional totalServers node parsed; the date uses a fresh
					// DateTimeFormatInfo, which gives invariant formatting.
					LicenseNode node = nodes.FindNode("Expires");
					if (node != null)
					{
						args.IsTrial = true;
						args.Expires = DateTime.Parse(nodes.FindNode("Expires").Value, new DateTimeFormatInfo());
						if (nodes.FindNode("totalServers") != null) args.TotalServers = Int32.Parse(nodes.FindNode("totalServers").Value);
				
						if (!licenseCached)
						{
							TrialForm trial = new TrialForm();
							trial.Nodes = nodes;
							trial.EnterpriseLicenseProvider = this;
							DialogResult result = trial.ShowDialog();
							
							// Closing the dialog without OK, or a dialog that reports Expired,
							// refuses the license the same way a bad signature does.
							if (result != DialogResult.OK || trial.Expired)
							{
								if (allowExceptions)
								{
									if (instance == null) throw new LicenseException(type);
									throw new LicenseException(type, instance);
								}
								return null;
							}
							licenseCached = true;
						}
					}
					return new EnterpriseLicense(args, Licenses.FindByType(licensingType));
				}
				// A failed check also sets the flag, so later calls keep the already loaded
				// records instead of rereading the file.
				licenseCached = true;
				if (allowExceptions)
				{
					if (instance == null) throw new LicenseException(type);
					throw new LicenseException(type, instance);
				}
				return null;
			}
			catch (Exception)
			{
				// Any exception counts as no license, for example a missing file, bad XML or a
				// missing Hash node.
				if (allowExceptions)
				{
					if (instance == null) throw new LicenseException(type);
					throw new LicenseException(type, instance);
				}
				return null;
			}
		}

		/// <summary>
		/// Replaces Licenses with the stream's records. The first loop skips to the Licenses
		/// element. In the second loop, a License start tag begins a record, its end tag adds it,
		/// and every other element becomes a node. Reading stops at the closing Licenses tag.
		/// </summary>
		public void LoadLicense(Stream stream)
		{
			Licenses.Clear();

			XmlTextReader reader = new XmlTextReader(stream);
			// With no resolver, the reader does not fetch external resources such as DTDs.
			reader.XmlResolver = null;
			reader.MoveToContent();
			
			reader.WhitespaceHandling = WhitespaceHandling.None;

			do
			{
				if (reader.Name == "Licenses")
				{
					reader.Read();
					break;
				}
			} while (reader.Read());
			LicenseNodeCollection nodes = null;

			do
			{
				if (reader.Name == "Licenses") return;
				if (reader.Name == "License" && reader.IsStartElement())
				{
					nodes = new LicenseNodeCollection();
					if (reader.AttributeCount > 0)
						nodes.Type = reader["Type"];
				}
				else if (reader.Name == "License" && !reader.IsStartElement())
				{
					Licenses.Add(nodes);
				}
				else if (reader.NodeType == XmlNodeType.Element)
				{
					LicenseNode node = new LicenseNode();
					node.Name = reader.Name;
					if (reader.AttributeCount > 0)
					{
						if (reader["Custom"] == "yes") node.Customizable = true;
					}
					if (!reader.IsEmptyElement)
					{
						// Moves to the text child so its value becomes the node's value; an empty
						// element keeps the default "".
						reader.Read();
						node.Value = reader.Value;
					}
					nodes.Add(node);
				}
			} while (reader.Read());
		}

		public void LoadLicense(string file)
		{
			using (FileStream stream = new FileStream(file, 
				FileMode.Open, FileAccess.Read))
				LoadLicense(stream);
		}

		/// <summary>
		/// Builds the signed message from the Signature constant, then, in file order,
		/// "!Name=Value" for each plain node and "$Name" for each customizable one, then the
		/// record's Type. For example, User=abc plus a custom Company node gives Signature +
		/// "!User=abc$Company" + Type. Its SHA-1 hash is checked against Hash with the record's own
		/// Modulus and Exponent.
		/// </summary>
		private bool VerifyLicense()
		{
			string message = EnterpriseLicenseConstants.Signature;
			
			LicenseNodeCollection nodes = Licenses.FindByType(licensingType);
			if (nodes == null) return false;
			foreach (LicenseNode node in nodes)
			{
				if (node.Name != "Hash" && node.Name != "Modulus" && node.Name != "Exponent")
				{
					if (!node.Customizable) message += "!" + node.Name + "=" + node.Value;
						else message += "$" + node.Name;
				}
			}
			message += nodes.Type;
			byte[] data = Encoding.ASCII.GetBytes(message);

			SHA1Managed sha1 = new SHA1Managed();
			byte[] hash = sha1.ComputeHash(data);
			sha1.Clear();

			// A missing Hash, Modulus or Exponent node makes FindNode return null, and the
			// exception that follows is caught in GetLicense.
			byte[] sig = GetBytesFromString(nodes.FindNode("Hash").Value);
			
            RSAParameters rsaParams = new RSAParameters();
            rsaParams.Modulus = GetBytesFromString(nodes.FindNode("Modulus").Value);
            rsaParams.Exponent = GetBytesFromString(nodes.FindNode("Exponent").Value);

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(rsaParams);
			
			RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
			rsaDeformatter.SetHashAlgorithm("SHA1");
			
			if (rsaDeformatter.VerifySignature(hash, sig))
			{
				rsa.Clear();
				return true;
			}
			rsa.Clear();
			
			return false;
		}

		/// <summary>
		/// Writes the layout LoadLicense reads, with Custom="yes" on customizable nodes. The writer
		/// is flushed but not closed, so the caller's stream stays open.
		/// </summary>
		public void SaveLicense(Stream stream)
		{
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.ASCII);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartDocument();
			writer.WriteStartElement("Licenses");
			foreach(LicenseNodeCollection nodes in Licenses)
			{
				writer.WriteStartElement("License");
				writer.WriteAttributeString("Type",nodes.Type);
				foreach(LicenseNode node in nodes)
				{
					writer.WriteStartElement(node.Name);
					if (node.Customizable) writer.WriteAttributeString("Custom","yes");
					writer.WriteString(node.Value);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.Flush();
		}

		public void SaveLicense(string file)
		{
			using (FileStream stream = new FileStream(file, 
				FileMode.Create, FileAccess.Write))
				SaveLicense(stream);
		}

		/// <summary>
		/// Returns the SHA-1 of the ASCII message as 40 lowercase hex characters.
		/// </summary>
		public static string GenerateHash(string message)
		{
			byte[] data = Encoding.ASCII.GetBytes(message);

			SHA1Managed sha1 = new SHA1Managed();
			string hash = GetStringFromBytes(sha1.ComputeHash(data));
			sha1.Clear();

			return hash;
		}

		public static string GetStringFromBytes(byte[] bytes)
		{
			string hexstring = "";
			foreach (byte b in bytes)
			{
				object objByte = b;    // Box the data
				// Width 2 pads small bytes with a space, e.g. 0x0a formats as " a", which the
				// Replace below turns into "0a".
				hexstring += String.Format("{0,2:x}", objByte); // Format them
			}
            hexstring = hexstring.Replace(' ', '0');
			return hexstring;
		}

		/// <summary>
		/// Reads two characters per byte and expects lowercase letters, e.g. "3f" gives 3*16+15 =
		/// 63. An odd-length string makes source[index + 1] throw.
		/// </summary>
		public static byte[] GetBytesFromString(string source)
		{
			byte[] encBytes = new byte[source.Length/2];
			for (int index = 0; index < source.Length; index += 2)
			{
				byte data = (byte)0;
	
				if (source[index] >= 'a') data += (byte)((source[index] - 'a' + 10) * 16);
				else data += (byte)((source[index] - '0') * 16);

				if (source[index + 1] >= 'a') data += (byte)(source[index + 1] - 'a' + 10);
				else data += (byte)(source[index + 1] - '0');

				encBytes[index/2] = data;
			}
			return encBytes;
		}
	}

	public class LicenseNode
	{
		public string Name = "";
		public string Value = "";
		public bool Customizable;
	}

	public class LicenseNodeCollection : System.Collections.CollectionBase 
	{
		public LicenseNode this[int index] 
		{
			get 
			{ 
				return (LicenseNode)List[index]; 
			}
			set 
			{ 
				List[index] = value; 
			}
		}

		public int Add(LicenseNode node) 
		{ 
			return List.Add(node);
		}

		/// <summary>
		/// Returns the first node with that name, or null when there is none.
		/// </summary>
		public LicenseNode FindNode(string Name)
		{
			foreach (LicenseNode node in this)
			{
				if (node.Name == Name) return node;
			}
			return null;
		}

		/// <summary>
		/// Holds the License element's Type attribute, which FindByType compares with a type's full
		/// name.
		/// </summary>
		public string Type;
	}
	
	public class LicenseCollection : System.Collections.CollectionBase 
	{
		public LicenseNodeCollection this[int index] 
		{
			get 
			{ 
				return (LicenseNodeCollection)List[index]; 
			}
			set 
			{ 
				List[index] = value; 
			}
		}

		public int Add(LicenseNodeCollection nodes) 
		{ 
			return List.Add(nodes);
		}

		/// <summary>
		/// Returns the first record whose Type equals type.FullName, or null, which VerifyLicense
		/// treats as unlicensed.
		/// </summary>
		public LicenseNodeCollection FindByType(Type type)
		{
			foreach (LicenseNodeCollection nodes in this)
			{
				if (nodes.Type == type.FullName) return nodes;
			}
			return null; 
		}
	}
	
	public class EnterpriseLicense : System.ComponentModel.License
	{
		public EnterpriseLicense ()
		{
		}

		public EnterpriseLicense (LicenseArgs args, LicenseNodeCollection nodes)
		{
			this.nodes = nodes;
			this.isTrial = args.IsTrial;
			this.expires = args.Expires;
			this.totalServers = args.TotalServers;
		}

		public override void Dispose()
		{
		}

		public override string LicenseKey
		{
			get
			{
				int key = 0;
				// XORs the hash codes of every node value except the three signature nodes, so
				// node order doesn't matter and two equal values cancel each other out.
				foreach (LicenseNode ln in Nodes)
				{
					if (ln.Name != "Hash" && ln.Name != "Modulus" && ln.Name != "Exponent")
						key ^= ln.Value.GetHashCode();
				}
				return key.ToString();
			}
		}

		public bool IsTrial
		{
			get
			{
				return isTrial;
			}
		}

		public DateTime Expires
		{
			get
			{
				return expires;
			}
		}

		public int TotalServers
		{
			get
			{
				return totalServers;
			}
		}

		public LicenseNodeCollection Nodes
		{
			get
			{
				return nodes;
			}
		}

		private LicenseNodeCollection nodes;
		private bool isTrial;
		private DateTime expires;
		private int totalServers;
	}
	
	/// <summary>
	/// Carries the values GetLicense works out into the EnterpriseLicense constructor; a non-trial
	/// license gets DateTime.MaxValue and zero servers.
	/// </summary>
	public class LicenseArgs
	{
		public bool IsTrial = false;
		public DateTime Expires;
		public int TotalServers;
	}
}
