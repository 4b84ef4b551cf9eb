/*
 * Reads an XML document as a stream, picks inn, kpp and date values out of element attributes
 * using rules from ndsCawsCheck.xml, and checks them against a SOAP service in batches. Validate
 * loads the configuration, starts the sender tasks and one result task, then fills
 * onlineRequestQueue with deduplicated batches while it parses. Each sender takes a batch, may
 * reject records locally, calls the service and queues the responses on ResponseQueue. The result
 * task turns non-positive states into callback messages and builds the NdsCawsReport. The stop
 * flags coordinate shutdown, and WaitResult must set them in order so no response is lost.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading.Tasks;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NdsCawsCheck
{
    /// <summary>
    /// One instance handles one document at a time; its queues, flags and counters are reset at the
    /// start of each Validate call and shared by all tasks of that call.
    /// </summary>
    class NdsCawsChecker
    {
        #region private fields

        /// <summary>
        /// Rules for the current knd, rebuilt by LoadTemplates on every Validate call.
        /// </summary>
        Schema _schema;
        /// <summary>
        /// Description per non-positive state code, plus key -1 holding the default description
        /// used when a code is not listed.
        /// </summary>
        private readonly Dictionary<int, string> _stateDescriptions = new Dictionary<int, string>();
        /// <summary>
        /// State codes configured as ok; response records with these states are not reported.
        /// </summary>
        private Dictionary<int, bool> _positivestates = new Dictionary<int, bool>();
        /// <summary>
        /// Message templates keyed by the when attribute, matched against keys such as inn|kpp|date
        /// built in BuildMessage.
        /// </summary>
        private readonly Dictionary<string, string> _templates = new Dictionary<string, string>();

        private Task[] OnlineRequestPool;
        private Task<NdsCawsReport> ResultTask;
        /// <summary>
        /// Batches from AddToList and the final flush in Validate, consumed by the sender tasks.
        /// </summary>
        private ConcurrentQueue<NdsCawsData[]> onlineRequestQueue = new ConcurrentQueue<NdsCawsData[]>();
        /// <summary>
        /// Service responses and locally built rejections; the single result task consumes them.
        /// </summary>
        private ConcurrentQueue<FNSNDSCAWS.NdsResponse> ResponseQueue = new ConcurrentQueue<FNSNDSCAWS.NdsResponse>();
        /// <summary>
        /// isStop ends every loop at once; the two soft flags let senders and the result task first
        /// drain their own queue.
        /// </summary>
        private bool isStop = false;
        private bool isSoftStopRequest = false;
        private bool isSoftStopResponse = false;

        private readonly object _sync = new object();
        /// <summary>
        /// prepared and duplicates change only on the Validate thread; sent is added to by several
        /// senders, hence Interlocked.
        /// </summary>
        private long prepared;
        private long sent;
        private long duplicates;

        private readonly NdsCawsCheckerSettings _settings;
        /// <summary>
        /// Receives a message and a flag: true for a per-record finding, false for an error. A
        /// false return after a finding stops processing.
        /// </summary>
        private Func<string, bool, bool> _addResultcallback;
        private Guid _instance;

        #endregion

#region private methods

        /// <summary>
        /// Fills the state tables, templates and schema for the given knd from ndsCawsCheck.xml
        /// under TemplateXmlPath. The service URL and batch size come from the file only when the
        /// settings leave them unset, and are written into the shared settings object, so later
        /// calls keep them.
        /// </summary>
        private void LoadTemplates(string knd)
        {
            try
            {
                var src = XDocument.Load(Path.Combine(_settings.TemplateXmlPath, "ndsCawsCheck.xml"));
                if (String.IsNullOrEmpty(_settings.NdsNpServiceUrl))
                    _settings.NdsNpServiceUrl = Convert.ToString(src.XPathEvaluate("string(CheckerNP/@url)"));
                if (_settings.MaxBatchSize <= 0) _settings.MaxBatchSize = Convert.ToInt32(src.XPathEvaluate("string(CheckerNP/@maxbatchsize)"));

                // The states element gives a default result and description; a child may override
                // the result. Only children whose result is ok go to _positivestates, and a
                // repeated value makes Add throw.
                var states = src.XPathSelectElement("CheckerNP/states");
                string mainStatus = states.Attribute("result").Value;
                string mainDescription = states.Attribute("description").Value;
                _stateDescriptions.Clear();
                _positivestates.Clear();
                _stateDescriptions.Add(-1, mainDescription);
                foreach (var state in states.Elements())
                {
                    var attr = state.Attribute("result");
                    string status = mainStatus;
                    if (attr != null && !String.IsNullOrEmpty(attr.Value) && attr.Value != mainStatus) status = attr.Value;
                    if (status != "ok") _stateDescriptions.Add(Convert.ToInt32(state.Attribute("value").Value), (state.Attribute("description") ?? states.Attribute("description")).Value);
                    else _positivestates.Add(Convert.ToInt32(state.Attribute("value").Value), true);
                }

                // Newlines become '|' so normalize-space collapses indentation without joining
                // lines, then they are restored. Example: a header of newline, three spaces, A,
                // newline, three spaces, B, newline becomes |   A|   B|, then | A| B|, then
                // newline-space-A newline-space-B newline, and the Replace and Trim leave A,
                // newline, B.
                _settings.TemplateHeader = Convert.ToString(src.XPathEvaluate("translate(normalize-space(translate(CheckerNP/templates/header,  '\n', '|')),'|','\n')")).Replace("\n ", "\n").Trim('\n');
                _templates.Clear();
                foreach (var message in src.XPathSelectElements("CheckerNP/templates/case"))
                {
                    _templates.Add(message.Attribute("when").Value, message.Value);
                }

                var schemaList = new List<Rule>();
                // A schema applies when its knd attribute contains the requested knd; a null knd
                // becomes an empty string, which every knd attribute contains, so all schemas
                // apply.
                var schemaRules = src.XPathSelectElements("CheckerNP/schema")
                    .Where(s => ((string)s.Attribute("knd") ?? "").Contains(knd ?? ""))
                    .SelectMany(s => s.Elements("add"));
                foreach (var rule in schemaRules)
                {
                    // An evaluate value such as @A|@B yields one rule per alternative, all sharing
                    // target, pattern, length and error codes; a leading @ marks an attribute
                    // name. error_states must hold at least three numbers: empty, length and
                    // pattern errors in that order.
                    schemaList.AddRange(rule.Attribute("evaluate").Value.Split('|').Select((eval) =>
                    {
                        return new Rule()
                        {
                            Target = (FieldType)Enum.Parse(typeof(FieldType), rule.Attribute("target").Value),
                            isAttribute = eval.StartsWith("@"),
                            Evaluate = eval.TrimStart('@'),
                            isPrior = rule.Attributes("prior").Select(a => a.Value == "true").FirstOrDefault(),
                            Pattern = rule.Attribute("pattern").Value,
                            Length = Convert.ToInt32(rule.Attribute("length").Value),

                            EmptyError = Convert.ToInt32(rule.Attribute("error_states").Value.Split('|')[0]),
                            LengthError = Convert.ToInt32(rule.Attribute("error_states").Value.Split('|')[1]),
                            PatternError = Convert.ToInt32(rule.Attribute("error_states").Value.Split('|')[2]),
                        };
                    }));
                }

                // OrderBy is stable: non-attribute rules come first, prior rules precede others
                // within each group, and file order is kept otherwise.
                _schema = new Schema()
                {
                    Rules = schemaList.OrderBy(a => a.isAttribute).ThenByDescending(a => a.isPrior).ToList()
                };
            }
            catch (Exception)
            {
                // Any failure while reading, such as a missing file or attribute, an unknown
                // target name or a duplicate key, surfaces as one generic exception naming the
                // file.
                throw new Exception("Не удалось загрузить ndsCawsCheck.xml");
            }
        }

        public NdsCawsChecker(NdsCawsCheckerSettings settings, Func<string, bool, bool> addResultcallback, Guid instance)
        {
            _instance = instance;
            _settings = settings;
            _addResultcallback = addResultcallback;
            // A DegreeOfSendParallelism outside 1 to 10 is replaced by 3 in the caller's settings
            // object.
            if (_settings.DegreeOfSendParallelism < 1 || _settings.DegreeOfSendParallelism > 10) _settings.DegreeOfSendParallelism = 3;
        }

        private void addLog(string message)
        {
        }

        /// <summary>
        /// Sender loop run by each pool task: polls every 100 ms, exits at once on isStop, and
        /// after a soft stop exits once the queue is empty. It also returns after queuing a
        /// response that carries errMsg.
        /// </summary>
        private void OnlineChecker()
        {
            while (!isStop)
            {
                if (isSoftStopRequest && onlineRequestQueue.IsEmpty) break;
                NdsCawsData[] np;
                // IsEmpty and TryDequeue can disagree when several senders race for one batch;
                // either way this sender sleeps and polls again.
                if (onlineRequestQueue.IsEmpty || !onlineRequestQueue.TryDequeue(out np)) { System.Threading.Thread.Sleep(100); continue; }

                #region Validating
                var validNp = new List<NdsCawsData>();
                var localResult = new List<FNSNDSCAWS.NdsResponseNP>();
                if (_settings.SkipInvalidDetails)
                {
                    foreach (var npdetal in np)
                    {
                        // Rule.validate returning zero means the value passes. A record without an
                        // inn rule gets state 5 and is not sent; missing kpp or date rules count
                        // as passing.
                        int innResult = (npdetal.RuleInn == null ? 5 : npdetal.RuleInn.validate(npdetal.Inn));
                        int kppResult = (npdetal.RuleKpp == null ? 0 : npdetal.RuleKpp.validate(npdetal.Kpp));
                        int dateResult = (npdetal.RuleDate == null ? 0 : npdetal.RuleDate.validate(npdetal.Date));
                        // The reported state is the first non-zero result in inn, kpp, date order;
                        // inn 0, kpp 3, date 7 gives state 3.
                        if (innResult == 0 && kppResult == 0 && dateResult == 0) 
                            validNp.Add(npdetal);
                        else localResult.Add(new FNSNDSCAWS.NdsResponseNP() { DT = npdetal.Date, INN = npdetal.Inn, KPP = npdetal.Kpp, State = (FNSNDSCAWS.NdsResponseNPState)(innResult != 0 ? innResult : kppResult != 0 ? kppResult : dateResult) });
                    }
                }
                else validNp.AddRange(np);
                #endregion

                #region Transmitting data
                // Local rejections travel through ResponseQueue like service responses, so the
                // result task reports them with the same states and templates.
                if (localResult.Any()) 
                {
                    FNSNDSCAWS.NdsResponse localresult = new FNSNDSCAWS.NdsResponse() { NP = localResult.ToArray() };
                    ResponseQueue.Enqueue(localresult);
                }

                // KPP is sent only with a 10-character INN; any other INN goes out with a null
                // KPP.
                var ndss = validNp.Select(a => new FNSNDSCAWS.NdsRequestNP() { DT = a.Date, INN = a.Inn, KPP = !String.IsNullOrEmpty(a.Inn) && a.Inn.Length == 10 ? a.Kpp : null }).ToArray();
                if (ndss.Any())
                {
                    // sent is counted before the call, so it includes records of a batch whose
                    // call later fails.
                    System.Threading.Interlocked.Add(ref sent, ndss.Count());
                    int attempt = 0; /* попытки повторной передачи запроса */
                    // An explicit ProxyAddress is set only when the default proxy is off and
                    // ProxyUrl is given.
                    BasicHttpBinding binding = new BasicHttpBinding()
                    { MaxBufferSize = int.MaxValue, MaxReceivedMessageSize = int.MaxValue, UseDefaultWebProxy = _settings.UseDefaultProxy,
                      ProxyAddress = _settings.UseDefaultProxy || String.IsNullOrEmpty(_settings.ProxyUrl) ? null : new Uri(_settings.ProxyUrl) };
                    var npclient = new FNSNDSCAWS.FNSNDSCAWS_PortClient(binding, new EndpointAddress(new Uri(_settings.NdsNpServiceUrl)));
                    FNSNDSCAWS.NdsResponse npresult = null; string ex;
                    // At most two calls happen: attempt 1 may retry, attempt 2 cannot because the
                    // attempt < 2 test below fails.
                    while (++attempt < 3)
                    {
                        try
                        {
                            // DefaultWebProxy is process-wide and shared by all senders; it is
                            // reassigned before each attempt, so a retry reads the proxy again
                            // after DispatchException has called ProxyConfigurator.
                            System.Net.WebRequest.DefaultWebProxy = _settings.UseDefaultProxy ?
                                ProxyConfigurator.GetProxy(_settings.NdsNpServiceUrl) : null;
                            npresult = npclient.NdsRequest(ndss);
                        }
                        catch (Exception e)
                        {
                            // A retryable error on the first attempt waits 100 ms and tries again;
                            // its message is dropped if the retry succeeds.
                            if (DispatchException(e, out ex) && attempt < 2) { System.Threading.Thread.Sleep(100); continue; }  /* замена прокси, ожидание */
                            // A failure that is not retried is reported through errMsg.
                            if (npresult == null) npresult = new FNSNDSCAWS.NdsResponse();
                            npresult.errMsg = ex;
                        }
                        break;
                    }
                    // Abort releases the client's channel and never throws.
                    npclient.Abort();
                    // After an error response this sender stops taking batches; the result task,
                    // on seeing errMsg, stops the others.
                    if (npresult != null)
                    {
                        ResponseQueue.Enqueue(npresult);
                        if (!String.IsNullOrEmpty(npresult.errMsg))
                            return;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Maps a service exception to a user message and returns true when the call is worth
        /// retrying. FaultException is tested before CommunicationException, from which it derives,
        /// so service faults are not retried. A CommunicationException is judged by its inner
        /// exception; one without an inner exception falls through to the internal-error message.
        /// </summary>
        private bool DispatchException(Exception ex, out string message)
        {
            message = ex.Message;
            if (ex is FaultException)
            {
                message = "Не удалось проверить один из реквизитов";
                return false;
            }
            if (ex is CommunicationException)
            {
                if (ex.InnerException != null) /* обнаружены конкретные CommunicationException */
                    return DispatchException(ex.InnerException, out message);
            }
            else if (ex is WebException)
            {
                // Only Timeout and ProtocolError are retryable; name resolution failures and all
                // other statuses are final.
                switch ((ex as WebException).Status)
                {
                    case WebExceptionStatus.Timeout:
                        message = "Превышено время ожидания ответа от сервиса.";
                        return true;
                    case WebExceptionStatus.NameResolutionFailure:
                        message = String.Format("Сервис по адресу {0} не доступен.", _settings.NdsNpServiceUrl);
                        return false;
                    case WebExceptionStatus.ProtocolError:
                        // Response is typed as WebResponse. The cast throws if it is not an
                        // HttpWebResponse.
                        var webResponse = (HttpWebResponse)(ex as WebException).Response;
                        // A ProtocolError without a response keeps ex.Message and is still
                        // retried.
                        if (webResponse != null)
                            switch (webResponse.StatusCode)
                            {
                                // ProxyConfigurator.SetAutoDiscovery runs before returning true,
                                // so the retry's GetProxy call comes after it.
                                case HttpStatusCode.ProxyAuthenticationRequired:
                                    message = "Неверно указаны настройки прокси сервера.";
                                    addLog(message);
                                    ProxyConfigurator.SetAutoDiscovery();
                                    return true;
                                case HttpStatusCode.Forbidden:
                                case HttpStatusCode.NotFound:
                                    message = String.Format("Сервис по адресу {0} не доступен.", _settings.NdsNpServiceUrl);
                                    break;
                                default:
                                    message = String.Format("Сервис по адресу {0} временно не доступен.", _settings.NdsNpServiceUrl);
                                    break;
                            }
                        // Forbidden, NotFound and other statuses only choose the message; all of
                        // them are retried.
                        return true;
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        message = "Неверно указаны настройки прокси сервера.";
                        return false;
                    default:
                        message = String.Format("Сервис по адресу {0} не доступен.", _settings.NdsNpServiceUrl);
                        return false;
                }
            }

            message = "Возникла внутренняя ошибка.";
            return false;
        }

        /// <summary>
        /// Sole consumer of ResponseQueue. An error response sets CommonError, goes to the callback
        /// with false and stops the senders. Otherwise each non-positive record is reported once
        /// per run, with equality decided by NdsNpComparer across all responses, and the distinct
        /// records become CawErrors.
        /// </summary>
        private NdsCawsReport ProcessResult(Func<string, bool, bool> addResultcallback)
        {
            var retval = new NdsCawsReport();
            Hashtable cawNpList = new Hashtable(10000, new NdsNpComparer());
            while (!isStop)
            {
                if (isSoftStopResponse && ResponseQueue.IsEmpty) break;
                FNSNDSCAWS.NdsResponse results;
                if (ResponseQueue.IsEmpty || !ResponseQueue.TryDequeue(out results)) { System.Threading.Thread.Sleep(100); continue; }

                if (!String.IsNullOrEmpty(results.errMsg))
                {
                    retval.CommonError = results.errMsg;
                    addResultcallback.Invoke(results.errMsg, false);
                    AbortPools();
                    break;
                }

                // Assigning through the indexer leaves Count unchanged for a record equal to one
                // already stored, so only its first occurrence reaches the callback.
                foreach (var np in results.NP.Where(a => !_positivestates.ContainsKey((int)a.State)))
                {
                var np1 = new NdsCawsData() { Date = np.DT, Inn = np.INN, Kpp = np.KPP, State = (NdsCawsState)np.State };
                    int i = cawNpList.Count;
                    cawNpList[np1] = 0;
                    if(i != cawNpList.Count)
                    {
                        // break only leaves this foreach; the outer loop then ends because
                        // AbortPools set isStop.
                        if (!addResultcallback.Invoke(BuildMessage(np1), true))
                        {
                            AbortPools();
                            break;
                        }
                    }
                }

                /* Статистика */
                retval.ProcessedFl += results.NP.Count(a => !String.IsNullOrEmpty(a.INN) && a.INN.Length == 12);
                // Statistics count every record of the response, positive or not, local rejections
                // included; an INN of 12 characters counts as Fl, of 10 as Ul, other lengths not
                // at all.
                retval.ProcessedUl += results.NP.Count(a => !String.IsNullOrEmpty(a.INN) && a.INN.Length == 10);
            }
            // CawErrors holds the distinct non-positive records in Hashtable order, not in
            // response order.
            retval.CawErrors = cawNpList.Keys.OfType<NdsCawsData>().ToList();
            return retval;
        }

        /// <summary>
        /// Picks the description by state code and the template by which fields are present.
        /// Example: INN set, KPP empty, date set gives key inn|date; without such a template the
        /// default yields the INN, the date phrase, a colon and the description.
        /// </summary>
        private string BuildMessage(NdsCawsData np)
        {
            // State codes with no description fall back to key -1.
            var state = _stateDescriptions.ContainsKey((int)np.State) ? _stateDescriptions[(int)np.State] : _stateDescriptions[-1];
            var key = "inn" + (!String.IsNullOrEmpty(np.Kpp) ? "|kpp" : "") + (!String.IsNullOrEmpty(np.Date) ? "|date" : "");
            var messageTemplate = _templates.ContainsKey(key) ? _templates[key] : "%reg% %date%: %description%";
            // A null Kpp removes the %kpp% placeholder, since string.Replace treats a null new
            // value as empty.
            return messageTemplate
                .Replace("%description%", state)
                .Replace("%reg%", np.Inn + (String.IsNullOrEmpty(np.Kpp) ? "" : "/" + np.Kpp))
                .Replace("%inn%", np.Inn)
                .Replace("%kpp%", np.Kpp)
                .Replace("%date%", String.IsNullOrEmpty(np.Date) ? "на текущую дату" : "на дату " + np.Date);
        }

        /// <summary>
        /// Starts DegreeOfSendParallelism sender tasks and one result task; they run until the stop
        /// flags end their loops.
        /// </summary>
        private void StartPools(Func<string, bool, bool> addResultcallback)
        {
            OnlineRequestPool = new Task[_settings.DegreeOfSendParallelism];
            for (int i = 0; i < OnlineRequestPool.Length; i++)
                OnlineRequestPool[i] = Task.Factory.StartNew(() => OnlineChecker());
            ResultTask = Task.Factory.StartNew(() => ProcessResult(addResultcallback));
        }

        /// <summary>
        /// Hard stop: senders leave after their current batch or call. The result task is not
        /// awaited here, since this also runs inside it.
        /// </summary>
        private void AbortPools()
        {
            isStop = true;
            Task.WaitAll(OnlineRequestPool);
        }

        /// <summary>
        /// Order matters: requests are soft-stopped and all senders awaited first, so every
        /// response is queued before the result task may stop on an empty ResponseQueue. Result
        /// blocks until the report is built.
        /// </summary>
        private NdsCawsReport WaitResult()
        {
            isSoftStopRequest = true;
            Task.WaitAll(OnlineRequestPool);
            isSoftStopResponse = true;
            return ResultTask.Result;
        }

        /// <summary>
        /// Adds one parsed record to the current batch. All-zero INNs of 10 or 12 characters and
        /// records without a date are skipped and not counted.
        /// </summary>
        private void AddToList(Hashtable list, NdsCawsData data)
        {
            if(data.Inn == "0000000000" || data.Inn == "000000000000") 
                return; /* Нет проверки */
            if(String.IsNullOrEmpty(data.Date)) 
                return; /* Assert */

            // Duplicates are found only within the current batch, since the table is cleared after
            // each flush.
            prepared++;
            var orgCount = list.Count;
            list[data] = -1;
            if(list.Count == orgCount) duplicates++;

            // A full batch is queued; when more than 10 batches wait, the parser pauses one second
            // so senders can catch up.
            if (list.Count == _settings.MaxBatchSize)
            {
                onlineRequestQueue.Enqueue(list.Keys.OfType<NdsCawsData>().ToArray());
                list.Clear();
                if (onlineRequestQueue.Count > 10) System.Threading.Thread.Sleep(1000);
            }
        }

#endregion

        /// <summary>
        /// The lock serializes calls on one instance because queues, flags and counters are shared
        /// fields. The stream must be seekable: its position is reset before parsing and again
        /// before returning.
        /// </summary>
        internal NdsCawsReport Validate(Stream input, string knd)
        {
            lock (_sync)
            {
                // An unreadable stream is reported to the callback and returned as a report
                // without starting any tasks.
                if (input == null || !input.CanRead) { 
                     _addResultcallback.Invoke("Не удалось открыть файл", false);
                    return new NdsCawsReport() { CawErrors = new List<NdsCawsData>(), CommonError = "поток не доступен для чтения" };
                }
                isStop = false;
                isSoftStopRequest = false;
                isSoftStopResponse = false;
                prepared = 0;
                sent = 0;
                duplicates = 0;

                input.Position = 0;
                string IdDFileAttribute = "";

                LoadTemplates(knd);
                // No rules for this knd means nothing to check; the empty report is returned
                // before the pools start.
                if (_schema.Rules.Count == 0)
                {
                    return new NdsCawsReport() { CawErrors = new List<NdsCawsData>() };
                }
                StartPools(_addResultcallback);

                try
                {
                    // CloseInput false leaves the caller's stream open for the final position
                    // reset.
                    XmlReaderSettings xmloptions = new XmlReaderSettings()
                    {
                        CheckCharacters = false,
                        IgnoreWhitespace = true,
                        IgnoreComments = true,
                        DtdProcessing = DtdProcessing.Ignore,
                        CloseInput = false
                    };
                    using (XmlReader xmlReader = XmlReader.Create(input, xmloptions))
                    {
                        Hashtable checkingNdsCawsDataList = new Hashtable(10000, new NdsNpComparer());

                        // date and dateRule carry the last date found in document order to every
                        // later element, whatever its nesting, until another date attribute
                        // replaces them.
                        string nodePath = "";
                        string date = "";
                        Rule dateRule = null;
                        while (xmlReader.Read() && !isStop)
                        {
                            int depth = xmlReader.Depth;
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                nodePath += xmlReader.Name + '/';
                                // The root element named Файл supplies the ИдФайл value copied
                                // into the report.
                                if (depth == 0 && nodePath == "Файл/" && xmlReader.HasAttributes)
                                {
                                    IdDFileAttribute = xmlReader.GetAttribute("ИдФайл");
                                }
                                if (xmlReader.HasAttributes)
                                {
                                    var attributes = new Dictionary<string, string>(xmlReader.AttributeCount);
                                    if (xmlReader.HasAttributes)
                                    {
                                        for (int i = 0; i < xmlReader.AttributeCount; i++)
                                        {
                                            xmlReader.MoveToAttribute(i);
                                            attributes[xmlReader.Name] = xmlReader.Value;
                                        }
                                        xmlReader.MoveToElement();
                                    }

                                    NdsCawsData item = null;
                                    string eDate = "";
                                    Rule eRule = null;

                                    // Only attribute rules apply, in schema order; a prior rule
                                    // overwrites a value already found on this element, a
                                    // non-prior one only fills an empty one.
                                    foreach (var rule in _schema.Rules.Where(a => a.isAttribute).Where(a => attributes.ContainsKey(a.Evaluate)))
                                    {
                                        var value = attributes[rule.Evaluate];
                                        switch (rule.Target)
                                        {
                                            case FieldType.date:
                                                if (rule.isPrior || String.IsNullOrEmpty(eDate))
                                                {
                                                    eDate = value;
                                                    eRule = rule;
                                                }
                                                break;
                                            case FieldType.inn:
                                                if (item == null) item = new NdsCawsData();
                                                if (rule.isPrior || String.IsNullOrEmpty(item.Inn))
                                                {
                                                    item.Inn = value;
                                                    item.RuleInn = rule;
                                                }
                                                break;
                                            case FieldType.kpp:
                                                if (item == null) item = new NdsCawsData();
                                                if (rule.isPrior || String.IsNullOrEmpty(item.Kpp))
                                                {
                                                    item.Kpp = value;
                                                    item.RuleKpp = rule;
                                                }
                                                break;
                                        }
                                    }

                                    if (!String.IsNullOrEmpty(eDate))
                                    {
                                        date = eDate;
                                        dateRule = eRule;
                                    }

                                    // An element matched by an inn or kpp rule becomes a record
                                    // with the current date; before any date is seen that date is
                                    // empty and AddToList drops it.
                                    if (item != null)
                                    {
                                        item.Date = date;
                                        item.RuleDate = dateRule;
                                        AddToList(checkingNdsCawsDataList, item);
                                    }
                                }
                            }
                            // Pops the last segment of nodePath. Example: Файл/A/ trims to Файл/A,
                            // whose last slash is at index 4, leaving Файл/; popping Файл/ leaves
                            // an empty string.
                            if (xmlReader.NodeType == XmlNodeType.EndElement || (xmlReader.NodeType == XmlNodeType.Element && xmlReader.IsEmptyElement))
                            {
                                nodePath = nodePath.Substring(0, nodePath.TrimEnd('/').LastIndexOf('/') + 1);
                            }
                        }

                        // The last, partial batch is queued once reading ends.
                        if (checkingNdsCawsDataList.Count > 0)
                        {
                            onlineRequestQueue.Enqueue(checkingNdsCawsDataList.Keys.OfType<NdsCawsData>().ToArray());
                            checkingNdsCawsDataList.Clear();
                        }
                    }
                }
                catch
                {
                    // A document that cannot be read stops the senders and the result task.
                    AbortPools();
                    throw;
                }
                // WaitResult runs only after every batch is queued, so the soft stop cannot end
                // the senders too early.
                var result = WaitResult();
                result.IdDFile = IdDFileAttribute;
                result.PreparedNp = prepared;
                result.Sent = sent;
                result.Duplicates = duplicates;

                // The position is reset so the caller can read the stream again.
                input.Position = 0;
                return result;
            }
        }
    }
}
