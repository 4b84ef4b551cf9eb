/*
 * Runs the CheckerNP checker against a local NdsCawsService that answers from a small registry
 * file, and checks the texts it reports. Each test builds a one-document batch whose settings
 * point the checker at that service, validates it into a CheckResultPX and reads back the task
 * messages. The cases cover which counterparties are reported and that the header appears only on
 * the first message. They also cover when the checker stays silent, local rule failures, an
 * unreachable service, a proxy setting, incomplete elements and a malformed document. Each test
 * gets a fresh service on a fresh port, disposed after it through IDisposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FNSNDSCAWS;
using FormatCheck4BaseManaged;
using FormatCheck4PX_Interfaces;
using NdsCawsCheck;
using Xunit;

namespace Backend.Tests
{
    public class CheckerNPTests : IDisposable
    {
        private const string FileName = "NO_NDS.8_1.xml";
        /// <summary>
        /// In every run the first reported message starts with this header, and later ones do not
        /// carry it.
        /// </summary>
        private const string Header = "Контрагенты, не подтвержденные сервисом:\r\n";

        private readonly int _port = FreePort();
        private readonly NdsCawsService _service;

        public CheckerNPTests()
        {
            var registry = Path.GetTempFileName();
            // Registry rows follow a header row; the first counterparty has no end and stays
            // active, the second ends before the document's sale date, and any other counterparty
            // is not registered.
            File.WriteAllText(registry, "INN;KPP;active from;active to\n7701234567;770101001;01.01.2010;\n7702345678;770201001;01.01.2010;31.12.2014\n");
            _service = new NdsCawsService("127.0.0.1", _port, registry);
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port; the listener is stopped at once
            // so the number is free to reuse, or to serve as a port where nothing listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Document(params string[] counterparties)
        {
            // Each counterparty goes into its own row element with the same sale date, so the
            // service is asked about each on that date.
            return "<Файл ИдФайл=\"NO_NDS.8_1\"><Документ КНД=\"1151001\"><КнигаПокуп>" +
                   string.Concat(counterparties.Select(c => "<КнПокСтр ДатаСчФПрод=\"10.03.2015\"><СвПрод><СведЮЛ " + c + "/></СвПрод></КнПокСтр>")) +
                   "</КнигаПокуп></Документ></Файл>";
        }

        private string Settings(string checks = "true", string checker = "true", int? port = null, string attributes = "", string parameters = "")
        {
            // MaxBatchSize is 2, below the three distinct counterparties of the first test;
            // attributes and parameters are spliced in raw, so callers must pass well-formed XML
            // fragments.
            return "<FormatCheck_Batch_configuration><Checks enabled=\"" + checks + "\"><Check name=\"CheckerNP\" enabled=\"" + checker +
                   "\" NdsNpServiceUrl=\"http://127.0.0.1:" + (port ?? _port) + "/FNSNDSCAWS\" MaxBatchSize=\"2\" " + attributes + "/></Checks>" +
                   parameters + "</FormatCheck_Batch_configuration>";
        }

        /// <summary>
        /// Runs the checker on a batch of one document as the engine does; gives the texts of the messages, those
        /// that come in until the wait is over included.
        /// </summary>
        private static List<string> Validate(string document, string settings, string knd = "1151001", int wait = 0)
        {
            var batch = new ManagedDocumentBatch();
            batch.GetMainDictionary().Add("formatcheck_batch_settings", settings);
            var managedDocument = new ManagedDocument(new MemoryStream(Encoding.UTF8.GetBytes(document)));
            // A null kind leaves out "fc_knd", the case where the checker must report nothing.
            if (knd != null)
            {
                managedDocument.Dictionary().Add("fc_knd", knd);
            }
            batch.Add(FileName, managedDocument);
            using (var result = new CheckResultPX())
            {
                new CheckerNP().validate(batch, result);
                // Messages may still arrive after validate returns, so the wait lets late ones
                // land before the result is read; the default of 0 reads at once.
                Thread.Sleep(wait);
                // Messages are gathered over every level of the task checker type.
                var messages = result.GetResultI(CheckerType.task).SelectMany(level => level.Value).ToList();
                Assert.All(messages, message => Assert.Equal(FileName, message.FirstOrDefault("file")));
                return messages.Select(message => message.FirstOrDefault("text")).ToList();
            }
        }

        [Fact]
        public void Validate_ReportsEachUnconfirmedCounterpartyOnce_HeaderFirst()
        {
            var messages = Validate(Document("ИННЮЛ=\"7701234567\" КПП=\"770101001\"", "ИННЮЛ=\"7702345678\" КПП=\"770201001\"",
                                             "ИННЮЛ=\"7709999999\" КПП=\"770901001\"", "ИННЮЛ=\"7702345678\" КПП=\"770201001\""), Settings());

            // Four rows give two messages: the active counterparty is not reported, and the
            // repeated one is reported once.
            Assert.Equal(2, messages.Count);
            Assert.StartsWith(Header, messages[0]);
            Assert.DoesNotContain(Header, messages[1]);
            // Sorted after stripping the header, so the assertion holds whichever message arrives
            // first.
            Assert.Equal(new[] { "Контрагент 7702345678/770201001 на дату 10.03.2015: Зарегистрирован, но не действовал на указанную дату",
                                 "Контрагент 7709999999/770901001 на дату 10.03.2015: ИНН не зарегистрирован" },
                         messages.Select(m => m.Replace(Header, "")).OrderBy(m => m));
        }

        [Theory]
        [InlineData("false", "true", "1151001")]
        [InlineData("true", "false", "1151001")]
        [InlineData("true", "true", null)]
        public void Validate_ReportsNothing_WhenTurnedOffOrWithoutKnd(string checks, string checker, string knd)
        {
            // Each case, whole checks off, this checker off, or no kind code, gives no message at
            // all.
            Assert.Empty(Validate(Document("ИННЮЛ=\"7709999999\" КПП=\"770901001\""), Settings(checks, checker), knd));
        }

        [Fact]
        public void Validate_CounterpartyFailingLocalRules_IsReportedWithItsStateAndNotSent()
        {
            var messages = Validate(Document("ИННЮЛ=\"77099X9999\" КПП=\"770901001\""), Settings());

            // The letter in the INN fails the local rules, and the message carries the state from
            // that check.
            Assert.Equal(new[] { Header + "Контрагент 77099X9999/770901001 на дату 10.03.2015: Недопустимые символы в ИНН" }, messages);
        }

        [Fact]
        public void Validate_ServiceThatCannotBeReached_GivesOneErrorMessage()
        {
            // Nothing listens on a fresh free port, so the request fails; the one message carries
            // the header but names no counterparty.
            var messages = Validate(Document("ИННЮЛ=\"7709999999\" КПП=\"770901001\""), Settings(port: FreePort()));

            Assert.StartsWith(Header, Assert.Single(messages));
            Assert.DoesNotContain("7709999999", messages[0]);
        }
        [Fact]
        public void Validate_ProxySectionWithAddressOnly_SendsThroughThatProxy()
        {
            // The service URL points at a dead port while the proxy address is the live service,
            // so an answer can only arrive through the proxy.
            var messages = Validate(Document("ИННЮЛ=\"7709999999\" КПП=\"770901001\""),
                                    Settings(port: FreePort(), parameters: "<Parameters><Proxy ProxyUrl=\"http://127.0.0.1:" + _port + "\"/></Parameters>"));

            Assert.Equal(new[] { Header + "Контрагент 7709999999/770901001 на дату 10.03.2015: ИНН не зарегистрирован" }, messages);
        }

        [Fact]
        public void Validate_ElementWithKppOnly_WhenInvalidDetailsAreSent_StillChecksTheOthers()
        {
            // With SkipInvalidDetails off, the element lacking an INN is not skipped, and the
            // valid counterparty after it must still be reported.
            var messages = Validate(Document("КПП=\"770101001\"", "ИННЮЛ=\"7709999999\" КПП=\"770901001\""), Settings(attributes: "SkipInvalidDetails=\"false\""));

            Assert.Contains(messages, m => m.EndsWith("Контрагент 7709999999/770901001 на дату 10.03.2015: ИНН не зарегистрирован"));
        }

        [Fact]
        public void Validate_MalformedDocument_ReportsTheParseErrorAndStopsSending()
        {
            // Dropping the closing root tag leaves the XML unfinished.
            var document = Document("ИННЮЛ=\"7709999999\" КПП=\"770901001\"", "ИННЮЛ=\"7702345678\" КПП=\"770201001\"").Replace("</Файл>", "");

            // The one-second wait gives any counterparty messages time to come in, so the
            // single-message check also shows that none were sent.
            var messages = Validate(document, Settings(), wait: 1000);

            Assert.StartsWith("Unexpected end of file", Assert.Single(messages));
        }
    }
}
