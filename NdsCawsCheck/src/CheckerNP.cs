/*
 * Runs NdsCawsChecker over each document of a batch and reports its findings as error messages on
 * the batch result. Settings are loaded first, and if the configuration switches the check off,
 * nothing else happens. Each document with content and a non-empty fc_knd value gets its own
 * checker. That checker's callback puts the template header on the first message and refuses every
 * message after the first critical error. Any exception in the loop becomes one error message for
 * the first file, and failures while reporting go to a code page 1251 log file beside the
 * assembly.
 */
using System;
using System.Collections.Generic;
using FormatCheck4BaseManaged;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using FormatCheck4PX_Interfaces;

namespace NdsCawsCheck
{
    public class CheckerNP : IChecker
    {
        /// <summary>
        /// Per-instance id that prefixes log lines and is passed to each NdsCawsChecker.
        /// </summary>
        private readonly Guid _instance;

        static CheckerNP()
        {
            // Code page 1251 is not built into .NET; its provider is registered once for addLog.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public CheckerNP()
        {
            _instance = Guid.NewGuid();
        }

        /// <summary>
        /// Resolving CodeBase against "." gives the assembly's folder, and the line goes to
        /// log/&lt;assembly name&gt;.log there; File.AppendAllText throws if that log folder is
        /// missing.
        /// </summary>
        private void addLog(string message)
        {
            var assemblyPath = new Uri(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase), ".").LocalPath;
            var filename = Path.Combine(assemblyPath, "log", System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".log");
            File.AppendAllText(filename, _instance + ": " + message + "\n", Encoding.GetEncoding(1251));
        }

        public void validate(IManagedDocumentBatch documentBatchPX, ICheckResultPX resultPX)
        {

            try
            {
                NdsCawsCheckerSettings settings;
                // False means the configuration disabled this check, so the batch gets no messages
                // at all.
                if ( !LoadBatchSettings(documentBatchPX, out settings) )
                {
                    return;
                }

                // Each entry maps a file name to its documents, and every message for those
                // documents is reported under that name.
                foreach (var doc in documentBatchPX)
                    foreach (var document in doc.Value)
                    {
                        var stream = document.Content();
                        if (stream == null)
                            continue;

                        var knd = "";
                        var fileName = doc.Key;
                        // When fc_knd appears more than once, the last entry wins; an empty list
                        // gives null.
                        foreach (var docDict in document.Dictionary())
                        {
                            switch (docDict.Key)
                            {
                                case "fc_knd":
                                    knd = docDict.Value.FirstOrDefault();
                                    break;
                            }
                        }

                        // Documents without a form code are skipped without any message.
                        if (string.IsNullOrEmpty(knd))
                            continue;

                        // Формируем
                        var bHeaderAdded = false;
                        // Both flags are created per document, so the header and the
                        // critical-error cutoff restart for each one.
                        var bHasCriticalError = false;
                        // The callback returns whether the message was stored.
                        var checker = new NdsCawsChecker(settings, (str, isNotCriticalError) =>
                        {
                            var message = str;
                            try
                            {
                                if (!bHeaderAdded)
                                {
                                    bHeaderAdded = true;
                                    // Only the first message of a document gets the header; a null
                                    // TemplateHeader concatenates as empty, leaving just a leading
                                    // line break.
                                    message = settings.TemplateHeader + "\r\n" + message;
                                }
                                var result = true;
                                // Example: the sequence non-critical, critical, non-critical gives
                                // true, true, false; the first critical error is still reported,
                                // and everything after it is refused.
                                if (!isNotCriticalError && !bHasCriticalError)
                                {
                                    bHasCriticalError = true;
                                }
                                else if (bHasCriticalError)
                                {
                                    result = false;
                                }
                                // The && short-circuits, so refused messages never reach resultPX;
                                // otherwise the result is AddMessage's own return value.
                                return result && resultPX.AddMessage(new CheckMessagePX(CheckerType.task, ResultLevel.error, fileName, message, ""));
                            }
                            catch (Exception ex)
                            {
                                // A failure while adding is logged together with the message text
                                // and returned to the checker as false instead of being thrown.
                                addLog(message);
                                addLog(ex.ToString());
                                return false;
                            }

                        }, _instance);
                        checker.Validate(stream, knd);
                    }
            }
            catch (Exception ex)
            {
                // The message is attributed to the first file name, or to an empty name when the
                // batch is empty.
                try
                {
                    resultPX.AddMessage(
                        new CheckMessagePX(CheckerType.task, ResultLevel.error,
                                           documentBatchPX.Any() ? documentBatchPX.First().Key : "",
                                           ex.Message, ""));

                }
                catch (Exception ex2)
                {
                    // If even that report fails, both exceptions are logged.
                    addLog(ex.ToString());
                    addLog(ex2.ToString());
                }
            }
        }

        private bool LoadBatchSettings(IManagedDocumentBatch documentBatchPX, out NdsCawsCheckerSettings settings )
        {
            settings = new NdsCawsCheckerSettings
                           {
                               UseDefaultProxy = true,
                               TemplateXmlPath =
                                   new Uri(
                                       new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase), ".").
                                   LocalPath,

                           };

            try
            {
                foreach (var setting in documentBatchPX.GetMainDictionary())
                {
                    switch (setting.Key)
                    {
                        case "formatcheck_batch_settings":
                            if (!setting.Value.Any())
                                break;

                            var xml = setting.Value.FirstOrDefault();
                            // Empty XML keeps the defaults, including DisableProxy false, unlike
                            // XML that has no Proxy section.
                            if (string.IsNullOrEmpty(xml))
                            {
                                return true;
                            }

                            var settingsXML =
                                System.Xml.Linq.XDocument.Parse(xml);

                            // string() gives "" for a missing attribute, so only an explicit
                            // "false" disables all checks.
                            if (Convert.ToString(settingsXML.XPathEvaluate(
                                                      "string(FormatCheck_Batch_configuration/Checks/@enabled)")) ==
                                "false")
                            {
                                return false;
                            }

                            var checkerNp = settingsXML.XPathSelectElement(
                                              "FormatCheck_Batch_configuration/Checks/Check[@name='CheckerNP']");

                            if (checkerNp != null)
                            {
                                var checkIsEnabled =
                                    checkerNp.Attributes("enabled").Select(a => a.Value).FirstOrDefault();
                                if (checkIsEnabled == "false")
                                {
                                    return false;
                                }
                            }


                            // An empty placeholder element makes every attribute read below come
                            // back missing, so each takes its default.
                            var customSettings = checkerNp ?? new System.Xml.Linq.XElement("fake");
                            // Prefixing string.Empty turns a missing attribute into "", which
                            // selects the default of 1; a non-numeric value throws and ends
                            // loading through the catch.
                            var tmp = string.Empty+customSettings.Attributes("DegreeOfSendParallelism").Select(a => a.Value).FirstOrDefault();
                            settings.DegreeOfSendParallelism = string.IsNullOrEmpty(tmp) ? 1 : Convert.ToInt32(tmp);

                            tmp = string.Empty + customSettings.Attributes("NdsNpServiceUrl").Select(a => a.Value).FirstOrDefault();
                            settings.NdsNpServiceUrl = string.IsNullOrEmpty(tmp) ? "" : tmp;

                            tmp = string.Empty + customSettings.Attributes("MaxBatchSize").Select(a => a.Value).FirstOrDefault();
                            // A missing MaxBatchSize becomes 0.
                            settings.MaxBatchSize = string.IsNullOrEmpty(tmp) ? 0 : Convert.ToInt32(tmp);

                            tmp = string.Empty + customSettings.Attributes("SkipInvalidDetails").Select(a => a.Value).FirstOrDefault();
                            // A missing value means true; Convert.ToBoolean accepts "true" or
                            // "false" in any letter case and throws on any other text.
                            settings.SkipInvalidDetails = string.IsNullOrEmpty(tmp) || Convert.ToBoolean(tmp);

                            var proxySection = settingsXML.XPathSelectElement(
                                "FormatCheck_Batch_configuration/Parameters/Proxy");

                            // The presence of the section alone turns proxy use on, even with no
                            // attributes.
                            if (proxySection != null)
                            {
                                // Параметры секции прокси
                                settings.DisableProxy = false;
                                tmp = string.Empty + proxySection.Attributes("ProxyUrl").Select(a => a.Value).FirstOrDefault();
                                if (!string.IsNullOrEmpty(tmp))
                                {
                                    settings.ProxyUrl = tmp;
                                }

                                // Example: ProxyUrl set and UseDefaultProxy missing gives false,
                                // while UseDefaultProxy="true" gives true either way.
                                tmp = string.Empty + proxySection.Attributes("UseDefaultProxy").Select(a => a.Value).FirstOrDefault();
                                // A missing attribute means the default proxy only when no ProxyUrl
                                // is given.
                                settings.UseDefaultProxy = 
                                    (string.IsNullOrEmpty(settings.ProxyUrl) && string.IsNullOrEmpty(tmp)) || 
                                    !string.IsNullOrEmpty(tmp) &&
                                    Convert.ToBoolean(tmp);

                                tmp = string.Empty + proxySection.Attributes("ProxyUsername").Select(a => a.Value).FirstOrDefault();
                                if (! string.IsNullOrEmpty(tmp))
                                {
                                    settings.ProxyUsername = tmp;
                                }

                                tmp = string.Empty + proxySection.Attributes("ProxyPassword").Select(a => a.Value).FirstOrDefault();
                                if (!string.IsNullOrEmpty(tmp) )
                                {
                                    settings.ProxyPassword = tmp;
                                }

                                // The process-wide ProxyConfigurator is updated only when at least
                                // one value is non-empty; otherwise the pair it stored earlier
                                // stays in effect.
                                if (!string.IsNullOrEmpty(settings.ProxyUsername) ||
                                    !string.IsNullOrEmpty(settings.ProxyPassword))
                                {
                                    ProxyConfigurator.SetLoginPassword(settings.ProxyUsername, settings.ProxyPassword);
                                }

                            }
                            else
                            {
                                settings.DisableProxy = true;
                            }

                            break;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Malformed XML or a bad number or boolean still lets checking run with the
                // settings read up to that point.
                return true;
            }
        }

    }
}
