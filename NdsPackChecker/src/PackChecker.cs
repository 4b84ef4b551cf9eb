/*
 * Sorts attachment file names into slots by pattern, loads the main XML from a stream as code page
 * 1251, rewrites its ПризнНал flag attributes and the attachment elements under Документ/НДС to
 * match the filled slots, and writes the document back over the same stream. Process runs
 * CheckElements, RemoveAtt, Check812Att and CheckAtt in that order over the shared _doc, _ns and
 * _has812. Slots in _files are never cleared, so a repeated Check on one instance keeps earlier
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace NdsPackChecker
{
	public class PackChecker
	{
		/// <summary>
		/// Element placed under НДС for one slot, and its file-name attribute.
		/// </summary>
		private struct AttInfo
		{
			public string NameEl;

			public string NameAtt;
		}

		private const string RegexMain = @"^NO_NDS_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		/// <summary>
		/// The underscore right after the number keeps slots apart, so a name beginning NO_NDS.81_
		/// fails Regex8 and reaches Regex81.
		/// </summary>
		private const string Regex8 = @"^NO_NDS\.8_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		private const string Regex81 = @"^NO_NDS\.81_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		private const string Regex9 = @"^NO_NDS\.9_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		private const string Regex91 = @"^NO_NDS\.91_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		private const string Regex10 = @"^NO_NDS\.10_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		private const string Regex11 = @"^NO_NDS\.11_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		private const string Regex12 = @"^NO_NDS\.12_\d{4}_\d{4}_(\d{12}|\d{14}\w{2}\d{3})_\d{8}_\S{1,36}\.xml$";

		/// <summary>
		/// Must cover each non-zero key of _files, since CheckAtt indexes it by each.
		/// </summary>
		private readonly Dictionary<int, AttInfo> _attInfos = new Dictionary<int, AttInfo>()
		{
			{8, new AttInfo {NameEl = "КнигаПокуп", NameAtt = "НаимКнПок"}},
			{81, new AttInfo {NameEl = "КнигаПокупДЛ", NameAtt = "НаимКнПокДЛ"}},
			{9, new AttInfo {NameEl = "КнигаПрод", NameAtt = "НаимКнПрод"}},
			{91, new AttInfo {NameEl = "КнигаПродДЛ", NameAtt = "НаимКнПродДЛ"}},
			{10, new AttInfo {NameEl = "ЖУчВыстСчФ", NameAtt = "НаимЖУчВыстСчФ"}},
			{11, new AttInfo {NameEl = "ЖУчПолучСчФ", NameAtt = "НаимЖУчПолучСчФ"}},
			{12, new AttInfo {NameEl = "ВыстСчФ_173.5", NameAtt = "НаимВыстСчФ_173.5"}}
		};

		/// <summary>
		/// Slot 0 is skipped by both loops in Process.
		/// </summary>
		private Dictionary<int, string> _files = new Dictionary<int, string>
		                                         {
		                                         	{0, null},
		                                         	{8, null},
		                                         	{81, null},
		                                         	{9, null},
		                                         	{91, null},
		                                         	{10, null},
		                                         	{11, null},
		                                         	{12, null}
		                                         };

		private XDocument _doc;

		private XNamespace _ns;

		private bool _has812 = false;

		static PackChecker()
		{
			// Code page 1251 is not built into .NET; its provider is registered once for Process.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// A name goes to the first slot whose pattern matches; a later match for that slot
		/// overwrites it, and null names are skipped. Every failure, a missing main stream
		/// included, is rethrown as a plain Exception with only the original message behind a
		/// prefix.
		/// </summary>
		public void Check(Stream mainStream, List<string> attachesName)
		{
			try
			{
				var _regexMain=new Regex(PackChecker.RegexMain);
				var _regex8 = new Regex(Regex8);
				var _regex8_1 = new Regex(Regex81);
				var _regex9 = new Regex(Regex9);
				var _regex9_1 = new Regex(Regex91);
				var _regex10 = new Regex(Regex10);
				var _regex11 = new Regex(Regex11);
				var _regex12 = new Regex(Regex12);
				foreach (var attachName in attachesName)
				{
					if (attachName == null)
						continue;
					if (_regex8.Match(attachName).Success)
					{
						_files[8] = attachName;
						continue;
					}
					if (_regex8_1.Match(attachName).Success)
					{
						_files[81] = attachName;
						continue;
					}
					if (_regex9.Match(attachName).Success)
					{
						_files[9] = attachName;
						continue;
					}
					if (_regex9_1.Match(attachName).Success)
					{
						_files[91] = attachName;
						continue;
					}
					if (_regex10.Match(attachName).Success)
					{
						_files[10] = attachName;
						continue;
					}
					if (_regex11.Match(attachName).Success)
					{
						_files[11] = attachName;
						continue;
					}
					if (_regex12.Match(attachName).Success)
					{
						_files[12] = attachName;
					}
				}
				if (mainStream == null)
					throw new Exception("Отсутсвует главный документ");
				Process(mainStream);
			}
			catch (Exception ex)
			{
				throw new Exception("При заполнении главного документа произошла ошибка: " + ex.Message);
			}
		}

		private void Process(Stream mainStream)
		{
			// The non-closing reader keeps mainStream usable for the rewrite below; code page 1251
			// resolves only because the static constructor registered the provider.
			using (var reader = new NoCloseStreamReader(mainStream, Encoding.GetEncoding(1251)))
			{
				// A DOCTYPE makes Load throw, and dropped whitespace lets the writer re-indent the
				// output.
				using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
				                                                {
				                                                	DtdProcessing = DtdProcessing.Prohibit,
				                                                	XmlResolver = null,
				                                                	IgnoreWhitespace = true
				                                                }))
				{
					_doc = XDocument.Load(xmlReader);
				}
				if (_doc.Root == null)
					throw new Exception("Отсутсвует корневой элемент");
				_ns = _doc.Root.GetDefaultNamespace();
				CheckElements();

				_has812 = false;
				// Every old ПризнНал flag is removed before any is re-added, and _has812 becomes
				// true when at least one slot has a name.
				foreach (var file in _files.Where(file => file.Key != 0))
				{
					RemoveAtt(file.Value, file.Key);
					if (!string.IsNullOrEmpty(file.Value))
						_has812 = true;
				}

				// Requires a ВерсФорм attribute on the root; without it AddAfterSelf dereferences
				// null and Check reports the failure.
				Check812Att();

				foreach (var file in _files.Where(file => file.Key != 0))
				{
					CheckAtt(file.Value, file.Key);
				}

				// Truncating after rewinding stops a shorter output from leaving old bytes at the
				// end; the stream must be seekable and writable.
				mainStream.Position = 0;
				mainStream.SetLength(0);
				using (var xmlWriter = XmlWriter.Create(mainStream, new XmlWriterSettings
				                                                    {
				                                                    	Encoding = Encoding.GetEncoding("windows-1251"),
				                                                    	Indent = true,
				                                                    	IndentChars = "\t",
				                                                    	OmitXmlDeclaration = false
				                                                    }))
				{
					_doc.Save(xmlWriter);
				}
			}
		}

		/// <summary>
		/// Guarantees Root/Документ/НДС exist, so the chained Element calls in CheckAtt never
		/// return null at the НДС level.
		/// </summary>
		private void CheckElements()
		{
			XElement document;
			XElement nds;
			document = _doc.Root.Element(_ns + "Документ");
			if (document == null)
			{
				document = new XElement(_ns + "Документ");
				nds = new XElement(_ns + "НДС");
				document.Add(nds);
				_doc.Root.Add(document);
				return;
			}
			nds = document.Element(_ns + "НДС");
			if (nds == null)
			{
				nds = new XElement(_ns + "НДС");
				document.Add(nds);
			}
		}

		/// <summary>
		/// Replacing rather than updating moves ПризнНал8-12 directly after ВерсФорм, whatever its
		/// previous position.
		/// </summary>
		private void Check812Att()
		{
			var is812 = _doc.Root.Attribute("ПризнНал8-12");
			if (is812 != null)
				is812.Remove();
			is812 = new XAttribute("ПризнНал8-12", _has812 ? 1 : 0);
			AddAfterSelf(_doc.Root.Attribute("ВерсФорм"), is812);
		}

		/// <summary>
		/// Attributes have no positional insert, so all are copied, value is placed after self and
		/// the list replaces them: A, ВерсФорм, B becomes A, ВерсФорм, ПризнНал8-12, B.
		/// </summary>
		private static void AddAfterSelf(XAttribute self, XAttribute value)
		{
			XElement parent = self.Parent;
			var xAttributes = new List<XAttribute>(parent.Attributes());
			int position = xAttributes.IndexOf(self);
			xAttributes.Insert(position + 1, value);
			parent.RemoveAttributes();
			parent.Add(xAttributes);
		}

		private static void AddToEnd(XElement node, XAttribute value)
		{
			node.Add(value);
		}

		private void RemoveAtt(string fileName, int attNumber)
		{
			var isAtt = _doc.Root.Attribute(string.Concat("ПризнНал", attNumber));
			if (isAtt != null)
				isAtt.Remove();
		}

		/// <summary>
		/// Per-slot flags are written only when some slot has a name, appended last on the root in
		/// the order _files yields keys. A present name replaces any existing element with a fresh
		/// one holding just the name attribute, added last under НДС; an absent name removes it.
		/// </summary>
		private void CheckAtt(string fileName, int attNumber)
		{
			var isExists = !string.IsNullOrEmpty(fileName);
			if (_has812)
				AddToEnd(_doc.Root, new XAttribute(String.Concat("ПризнНал", attNumber), isExists ? 1 : 0));
			var attInfo = _attInfos[attNumber];
			var nds = _doc.Root.Element(_ns + "Документ").Element(_ns + "НДС").Element(_ns + attInfo.NameEl);
			if (nds == null)
			{
				if (isExists)
				{
					nds = new XElement(_ns + attInfo.NameEl);
					nds.Add(new XAttribute(attInfo.NameAtt, fileName));
					_doc.Root.Element(_ns + "Документ").Element(_ns + "НДС").Add(nds);
				}
			}
			else
			{
				if (isExists)
				{
					nds.Remove();
					nds = new XElement(_ns + attInfo.NameEl);
					nds.Add(new XAttribute(attInfo.NameAtt, fileName));
					_doc.Root.Element(_ns + "Документ").Element(_ns + "НДС").Add(nds);
				}
				else
				{
					nds.Remove();
				}
			}
		}
	}
}
