/*
 * Persists a subclass's marked fields in an XML file found by reflection. The class attribute
 * gives the file's folder under the bin folder and its name; the field attribute marks each field
 * and says whether it is DPAPI-protected. Save writes one element per non-null field under a root
 * named after the class, and Load reads them back, decrypting and converting the text. Both run
 * under a per-instance lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Configuration
{
	/// <summary>
	/// Names the XML file, and its folder relative to the bin folder, that holds a class's items.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ConfigurationFileAttribute : Attribute
	{
		public ConfigurationFileAttribute(string fileName, string folder)
		{
			this.FileName = fileName;
			this.Folder = folder;
		}

		public string FileName { get; private set; }
		public string Folder { get; private set; }
	}

	/// <summary>
	/// Marks a field kept in the configuration file; encrypted ones are stored protected by DPAPI.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ConfigurationItemAttribute : Attribute
	{
		public ConfigurationItemAttribute()
		{
		}

		public ConfigurationItemAttribute(bool encrypt, int[] entropy, DataProtectionScope scope)
		{
			this.Encrypt = encrypt;
			this.Entropy = entropy;
			this.Scope = scope;
		}

		public bool Encrypt { get; private set; }
		public int[] Entropy { get; private set; }
		public DataProtectionScope Scope { get; private set; }

		public byte[] EntropyBytes()
		{
			// The int entropy is copied byte for byte in the machine's byte order, so three ints
			// give twelve bytes. Protect and Unprotect must get the same bytes, so changing the
			// entropy leaves stored values unreadable.
			byte[] bytes = new byte[Entropy.Length * sizeof(int)];
			Buffer.BlockCopy(Entropy, 0, bytes, 0, bytes.Length);
			return bytes;
		}
	}

	/// <summary>
	/// Loads and saves the [ConfigurationItem] fields of a derived class in its XML file.
	/// </summary>
	public abstract class ConfigurationFile
	{
		private readonly object _lock = new object();

		public string FilePath
		{
			get
			{
				ConfigurationFileAttribute file = (ConfigurationFileAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ConfigurationFileAttribute));
				// GetFullPath resolves relative parts of the folder such as "..". A subclass
				// without the class attribute makes this line throw.
				return Path.GetFullPath(Path.Combine(Utility.GetBinFolder(), file.Folder, file.FileName));
			}
		}

		public void Load()
		{
			lock (_lock)
			{
				if (!File.Exists(FilePath))
				{
					// A missing file leaves every field at its current value.
					return;
				}
				XmlDocument document = new XmlDocument();
				document.Load(FilePath);
				foreach (FieldInfo field in Items())
				{
					// Elements are matched by field name directly under the root, whatever the
					// root is named. A field with no element keeps its value.
					XmlNode node = document.DocumentElement.SelectSingleNode(field.Name);
					if (node == null)
					{
						continue;
					}
					ConfigurationItemAttribute item = Item(field);
					string text = node.InnerText;
					if (item.Encrypt)
					{
						text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), item.EntropyBytes(), item.Scope));
					}
					// Enums are parsed by name, which matches the ToString text Save writes. Other
					// types go through Convert.ChangeType, so a field type that cannot be
					// converted from a string throws here.
					field.SetValue(this, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text) : Convert.ChangeType(text, field.FieldType));
				}
			}
		}

		public void Save()
		{
			lock (_lock)
			{
				XmlDocument document = new XmlDocument();
				XmlElement root = document.CreateElement(GetType().Name);
				document.AppendChild(root);
				foreach (FieldInfo field in Items())
				{
					object value = field.GetValue(this);
					if (value == null)
					{
						continue;
					}
					ConfigurationItemAttribute item = Item(field);
					string text = value.ToString();
					if (item.Encrypt)
					{
						text = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), item.EntropyBytes(), item.Scope));
					}
					root.AppendChild(document.CreateElement(field.Name)).InnerText = text;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				document.Save(FilePath);
			}
		}

		private FieldInfo[] Items()
		{
			return Array.FindAll(GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
				field => Item(field) != null);
		}

		private static ConfigurationItemAttribute Item(FieldInfo field)
		{
			return (ConfigurationItemAttribute)Attribute.GetCustomAttribute(field, typeof(ConfigurationItemAttribute));
		}
	}
}
