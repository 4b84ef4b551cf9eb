/*
 * Checks that PackChecker rewrites the main declaration in windows-1251, setting presence flags
 * and attachment-name elements from the list of attachment names it receives. It also checks that
 * a missing main stream is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using NdsPackChecker;
using Xunit;

namespace Backend.Tests
{
    public class PackCheckerTests
    {
        private const string Book8 = "NO_NDS.8_7701_7701_7701234567770101001_20150420_A1.xml";
        private const string Book9 = "NO_NDS.9_7701_7701_7701234567770101001_20150420_B2.xml";

        [Fact]
        public void Check_WritesPresentAttachmentsAndFlags_RemovesAbsentOnes()
        {
            var checker = new PackChecker();
            var main = new MemoryStream();
            main.Write(Encoding.GetEncoding(1251).GetBytes(
                "<Файл ИдФайл=\"NO_NDS\" ВерсФорм=\"5.04\"><Документ><НДС>" +
                "<КнигаПокупДЛ НаимКнПокДЛ=\"old.xml\"/></НДС></Документ></Файл>"));
            main.Position = 0;

            // Only names following the book naming pattern count; the text file, the null entry
            // and the malformed book name are ignored without error.
            checker.Check(main, new List<string> { "readme.txt", Book8, null, "NO_NDS.8_bad.xml", Book9 });

            var text = Encoding.GetEncoding(1251).GetString(main.ToArray());
            Assert.Contains("encoding=\"windows-1251\"", text);
            var root = XDocument.Parse(text).Root;
            Assert.Equal(new[] { "ИдФайл", "ВерсФорм", "ПризнНал8-12", "ПризнНал8", "ПризнНал81", "ПризнНал9", "ПризнНал91", "ПризнНал10", "ПризнНал11", "ПризнНал12" },
                         root.Attributes().Select(a => a.Name.LocalName));
            // The flags follow the two present books: the overall flag and the flags for books 8
            // and 9 are 1, and all the others are 0.
            Assert.Equal(new[] { "1", "1", "0", "1", "0", "0", "0", "0" }, root.Attributes().Skip(2).Select(a => a.Value));
            var nds = root.Element("Документ").Element("НДС");
            // The old element for an absent attachment is removed, and the present books get their
            // elements in this order.
            Assert.Equal(new[] { "КнигаПокуп", "КнигаПрод" }, nds.Elements().Select(e => e.Name.LocalName));
            Assert.Equal(Book8, (string)nds.Element("КнигаПокуп").Attribute("НаимКнПок"));
            Assert.Equal(Book9, (string)nds.Element("КнигаПрод").Attribute("НаимКнПрод"));
        }

        [Fact]
        public void Check_WithoutMainStream_NamesTheMissingDocument()
        {
            // A null main stream throws a plain Exception naming the missing main document.
            var ex = Assert.Throws<Exception>(() => new PackChecker().Check(null, new List<string> { Book8 }));
            Assert.Contains("Отсутсвует главный документ", ex.Message);
        }
    }
}
