// Stand-in for the ADXAPI engine library (see README.md): it reads an ADX project's config.xml
// and its fixture files, and holds only the members that ADXShell calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace ADXAPI
{
	public enum ProjectType
	{
		ADC,
		ADP
	}

	public interface IADXMeta
	{
		bool Load(string path);
		string ProjectPath { get; }
		ProjectType ProjectType { get; }
		Exception LastException { get; }
	}

	/// <summary>
	/// The project's config.xml: the root `control` makes an ADC, `page` an ADP.
	/// </summary>
	public class ADXMeta : IADXMeta
	{
		public string ProjectPath { get; private set; }

		public ProjectType ProjectType { get; private set; }

		public Exception LastException { get; private set; }

		public bool Load(string path)
		{
			var file = Path.Combine(path, "config.xml");
			try
			{
				var doc = new XmlDocument();
				doc.Load(file);
				switch (doc.DocumentElement.LocalName)
				{
					case "control":
						ProjectType = ProjectType.ADC;
						break;
					case "page":
						ProjectType = ProjectType.ADP;
						break;
					default:
						throw new Exception("the root element `" + doc.DocumentElement.LocalName + "` is neither `control` nor `page`");
				}
				ProjectPath = path;
				return true;
			}
			catch (Exception ex)
			{
				LastException = new Exception("Cannot load `" + file + "`: " + ex.Message, ex);
				return false;
			}
		}

		/// <summary>The elements of that local name below node, whatever their namespace.</summary>
		internal static IEnumerable<XmlElement> Elements(XmlNode node, string localName)
		{
			return node.SelectNodes(".//*[local-name()='" + localName + "']").Cast<XmlElement>();
		}
	}

	public static class FixtureHelper
	{
		private static readonly Dictionary<string, XmlDocument> Cache = new Dictionary<string, XmlDocument>();

		/// <summary>
		/// The `arrange` element of a fixture file, or null when the file is missing, not XML or
		/// has none. path is a file name under Tests/fixtures unless isFullPath.
		/// </summary>
		public static XmlNode GetArrangeNode(IADXMeta meta, string path, bool isFullPath)
		{
			var file = Path.GetFullPath(isFullPath ? path : Path.Combine(meta.ProjectPath, "Tests", "fixtures", path));
			XmlDocument doc;
			if (!Cache.TryGetValue(file, out doc))
			{
				doc = new XmlDocument();
				try
				{
					doc.Load(file);
				}
				catch (Exception ex) when (ex is IOException || ex is XmlException)
				{
					return null;
				}
				Cache[file] = doc;
			}
			return ADXMeta.Elements(doc, "arrange").FirstOrDefault();
		}

		public static void ClearCache()
		{
			Cache.Clear();
		}
	}
}
