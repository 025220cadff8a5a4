/*
 * Reads meter data, log-book entries, contract lists, current register values and gateway firmware
 * information over HTTP GET requests and hands the results back as XML documents or lists,
 * together with an AdapterError that is non-null when something went wrong. Every request URI is
 * built from baseUri, the userId and one of the request strings in _usageDict. LoadData reads the
 * meter values in one request and the log book day by day, paging further when a day holds too
 * many entries, then merges the log entries into one XDocument. Each public method stores its
 * progress callback and ProgressInfo in the inherited _actualProgress fields for the length of the
 * call and clears them again in its finally block, reporting 100 on every outcome.
 */
namespace TRuDI.HanAdapter.EvteLix.XmlAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using TRuDI.HanAdapter.Interface;
    using TRuDI.HanAdapter.EvteLix.Logging;
    using IVU.Http;

    /// <summary>
    /// API-Adapter
    /// Liest Daten über die API des SMGW
    /// </summary>
    public class HanAdapterXmlAdapter : AbstractHanAdapterEvteLix
    {
        /// <summary>
        /// Appended to baseUri with the userId as {0} and a request string from _usageDict as {1},
        /// e.g. userId "u1" and "userinfo" give baseUri + "/u1/getdata?request=userinfo". The data
        /// and lastreading requests carry their own &amp;-separated parameters after it.
        /// </summary>
        private const string _getPocTemplate = "/{0}/getdata?request={1}";
        /// <summary>
        /// Page size for log reads: when one readout returns at least this many LogEntry elements,
        /// ReadLogData assumes more are pending and asks again from the last timestamp.
        /// </summary>
        private const int _maxLimitForLog = MAX_LOGENTRIES_PER_READOUT;

        // Create request for Data, Userinfo, Current register values, Smgwinfo
        private enum eRequestType
        {
            /// <summary>
            /// Keys into _usageDict; each value selects one request string.
            /// </summary>
            data,
            userinfo,
            currentRegisterValues,
            smgwinfo
        }

        /// <summary>
        /// Lowercased and sent as the signvalues parameter of every data request, so the default
        /// yields signvalues=true.
        /// </summary>
        private bool _bReadSignature = true;  // true if Signature has to be read

        /// <summary>
        /// Request strings placed into _getPocTemplate. The data string takes, in order, the usage
        /// point, log flag, readings flag, UTC start, UTC end and signature flag, filled by
        /// GetRequestUri(AdapterContextZalriza). The lastreading string takes only the usage point.
        /// </summary>
        private readonly Dictionary<eRequestType, string> _usageDict = new Dictionary<eRequestType, string>
        {
            { eRequestType.data, "data&usagepoint={0}&log={1}&readings={2}&start={3}&end={4}&signvalues={5}" },
            { eRequestType.userinfo, "userinfo" },
            { eRequestType.currentRegisterValues, "lastreading&usagepoint={0}" },
            { eRequestType.smgwinfo, "smgwinfo" }
        };

        /// <summary>
        /// Prefix-to-namespace pairs registered in an XmlNamespaceManager before every XPath query,
        /// so that expressions such as "//ar:LogEntry" resolve against the namespaces of the
        /// returned documents.
        /// </summary>
        private List<sNameSpaceSet> nameSpaceList = new List<sNameSpaceSet>
        {
            new sNameSpaceSet() { prefix = "namespace", targetNamespace = "http://www.w3.org/XML/1998/namespace" },
            new sNameSpaceSet() { prefix = "atom", targetNamespace = "http://www.w3.org/2005/Atom" },
            new sNameSpaceSet() { prefix = "espi", targetNamespace = "http://naesb.org/espi" },
            new sNameSpaceSet() { prefix = "ar", targetNamespace = "http://vde.de/AR_2418-6.xsd" },
            new sNameSpaceSet() { prefix = "con", targetNamespace = "http://vde.de/if_3d_con_V0.95.xsd" }
        };

        internal struct sNameSpaceSet
        {
            public string targetNamespace;
            public string prefix;
        }

        public HanAdapterXmlAdapter()
        {
        }

        /// <summary>
        /// Calls the inherited Stop when the object is finalized.
        /// </summary>
        ~HanAdapterXmlAdapter()
        {
            Stop();
        }

        /// <summary>
        /// Execute Readout Customer Contracts
        /// </summary>
        /// <param name="ct"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public override async Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            // Progress -1 is the value reported before any step has finished; later steps set 33,
            // 66 and finally 100.
            var progressInfo = new ProgressInfo("Auslesen der Vertragsdaten wurde gestartet.");
            progressInfo.Progress = -1;

            var contracts = new List<ContractInfo>();
            AdapterError adapterError = null;

            try
            {
                // The callback and ProgressInfo are kept in inherited fields only while this call
                // runs; the finally block resets both to null.
                _actualProgressCallback = progressCallback;   // save as actual progress callback
                _actualProgressInfo = progressInfo; // and provide information about actual progress handle into the actual progressInfo as reference                            
                _actualProgressCallback(progressInfo); // call callback first time

                // Raised inside the try, so an empty baseUri ends up as an AdapterError rather
                // than an exception to the caller.
                if (string.IsNullOrEmpty(baseUri)) { throw new ArgumentNullException("baseUri is null or empty"); }

                // Build Uri
                string uri = baseUri + string.Format(_getPocTemplate, userId, _usageDict[eRequestType.userinfo]);

                // call service
                var response = (await GetAsync(uri, ct)).Item2;

                // convert problems
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Readout failed " + response.StatusCode);

                // The body is parsed by cUserInfo.GenerateContractInfo below; if that throws,
                // contracts stays the empty list created above and is returned next to the error.
                string contentResult = await response.Content.ReadAsStringAsync();

                _logger.Debug("Available Contracts XML:\n" + contentResult);

                // progress in percentage
                progressInfo.Progress = 33;
                progressInfo.Message = "Auslesen beendet.";
                _actualProgressCallback(progressInfo);

                // evaluate response
                contracts = cUserInfo.GenerateContractInfo(contentResult);

                // progress in percentage
                progressInfo.Progress = 66;
                progressInfo.Message = "Vertragsdaten gelesen.";
                _actualProgressCallback(progressInfo);
            }
            catch (Exception ex)
            {
                _logger.Error("Auslesen der Vertragsdaten ist fehlgeschlagen: " + ex.ToString());
                // The exception text goes only to the log; the caller sees just a generic error of
                // type Other.
                adapterError = new AdapterError(ErrorType.Other, "LoadAvailableContracts failed");
            }
            finally
            {
                // Runs on success and on failure alike, so the callback always ends with progress
                // 100.
                progressInfo.Message = "Lesen der Vertrags ist abgeschlossen.";
                progressInfo.Progress = 100;
                _actualProgressCallback(progressInfo);
                _actualProgressInfo = null; //remove actual progress info
                _actualProgressCallback = null; //remove actual progress handle
            }

            return (contracts, adapterError);
        }


        /// <summary>
        /// Execute readout data  
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ct"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public override async Task<(XDocument, AdapterError)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            // Converts the interface context into the adapter's own context type and leaves all
            // work to DoLoadData.
            AdapterContextZalriza ctxZalriza = AdapterContextZalriza.CreateInstance(ctx);

            return await DoLoadData(ctxZalriza, ct, progressCallback);
        }

        /// <summary>
        /// Loading Data
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ct"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private async Task<(XDocument, AdapterError)> DoLoadData(AdapterContextZalriza ctx, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            // On any failure trudiXml stays null and is returned together with adapterError.
            AdapterError adapterError = null;
            XDocument trudiXml = null;
            var progressInfo = new ProgressInfo("Laden der Daten wurde gestartet.");
            progressInfo.Progress = -1;

            try
            {
                _actualProgressCallback = progressCallback;   // save as actual progress callback
                _actualProgressInfo = progressInfo; // and provide information about actual progress handle into the actual progressInfo as reference                            
                progressInfo.Progress = 0;        // progress in percentage
                _actualProgressCallback(progressInfo); // call callback first time

                // Checked inside the try so a null context becomes an AdapterError, after the
                // callback has already been invoked once with progress 0.
                if (ctx == null)
                {
                    _logger.Error("AdapterContext is null");
                    throw new ArgumentException("AdapterContext is null");
                }

                XDocument meterList = null;

                if (ctx.WithData)
                {
                    // Copy of the request context with WithLogdata forced to false, so the meter
                    // readout brings no log entries; those come only from the day-by-day reads
                    // below and are merged in by InsertLogEntries.
                    var ctxMeterValues = new AdapterContextZalriza()
                    {
                        AnalysisProfile = ctx.AnalysisProfile,
                        BillingPeriod = ctx.BillingPeriod,
                        Contract = ctx.Contract,
                        End = ctx.End,
                        Start = ctx.Start,
                        WithData = ctx.WithData,
                        WithLogdata = false
                    };

                    // A single pass; if DoReadOut fails, the whole load fails, as a failed log day
                    // does below.
                    (XDocument, AdapterError) readout = (null, null);
                    for (int rep = 0; rep < 1; ++rep)
                    {
                        // DoReadOut does not throw; it reports failure in the second tuple item,
                        // which is checked right after.
                        readout = await Task.Run(() => DoReadOut(ctxMeterValues, ct));

                        if ( null == readout.Item2)
                        {
                            meterList = readout.Item1;
                            break;
                        }
                    }

                    // When WithData is false this block is skipped and meterList stays null, so
                    // InsertLogEntries builds the result from the first log document instead.
                    if (readout.Item2 != null)
                        throw new Exception(readout.Item2.Message);
                }

                progressInfo.Progress = 20;
                progressInfo.Message = "Die Messwerte wurden ausgelesen.";
                _actualProgressCallback(progressInfo);

                // Splits the range from 20 to 90 percent over the log days. For Start day 1 10:00
                // and End day 3 06:00, TotalDays is about 1.83, maxRuns is (int)1.83 + 1 = 2, and
                // deltaProgress is (90 - 20) / 2 = 35.
                const int delta = 90;
                int deltaProgress = delta - progressInfo.Progress;
                int maxRuns = (int)(ctx.End - ctx.Start).TotalDays + 1;
                deltaProgress = deltaProgress / maxRuns;

                List<XDocument> logs = new List<XDocument>();
                // The first window runs from ctx.Start to one day later, cut back to ctx.End when
                // the whole range is shorter than a day.
                if (ctx.WithLogdata)
                {
                    // read the log book day by day
                    var ctxLogValues = new AdapterContextZalriza()
                    {
                        AnalysisProfile = ctx.AnalysisProfile,
                        BillingPeriod = ctx.BillingPeriod,
                        Contract = ctx.Contract,
                        End = ctx.Start.AddDays(1),
                        Start = ctx.Start,
                        WithData = false,
                        WithLogdata = ctx.WithLogdata
                    };

                    if (ctxLogValues.End > ctx.End)
                    {
                        ctxLogValues.End = ctx.End;
                    }                    

                    int count = 0;
                    // With the example range, the windows are day 1 10:00 to day 2 10:00, then day
                    // 2 10:00 to day 3 06:00 after clamping; the second read has End equal to
                    // ctx.End and leaves through the break. On cancellation the loop stops early
                    // and the log days read so far are still merged.
                    while (ctxLogValues.End <= ctx.End && !ct.IsCancellationRequested)
                    {
                        // Passing null as lastLogEntry starts a fresh paging chain for each day;
                        // ReadLogData returns all pages of that day as a list.
                        var resultResponse = await Task.Run(() => ReadLogData(ctxLogValues, ct, null));

                        if (resultResponse.Item2 != null)
                            throw new Exception(resultResponse.Item2.Message);

                        // Documents from every day and page are collected in order, so the merged
                        // result keeps the entries in read order.
                        logs.AddRange(resultResponse.Item1);

                        ++count;

                        //progress in percentage
                        progressInfo.Progress = progressInfo.Progress + deltaProgress;
                        progressInfo.Message = $"Auslesen des Letztverbraucher-Logbuchs Teil {count} von {maxRuns} erfolgreich durchgeführt.";
                        _actualProgressCallback(progressInfo);

                        // The next window starts where the previous one ended, so consecutive
                        // windows share their boundary timestamp.
                        if (ctxLogValues.End != ctx.End)
                        {
                            ctxLogValues.Start = ctxLogValues.End;
                            ctxLogValues.End = ctxLogValues.End.AddDays(1);
                            if (ctxLogValues.End > ctx.End)
                            {
                                ctxLogValues.End = ctx.End;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                progressInfo.Progress = 90;
                progressInfo.Message = "Letztverbraucher Logbuch wurde ausgelesen.";
                _actualProgressCallback(progressInfo);

                // Throws if there is neither a meter document nor any log document, since
                // InsertLogEntries then calls First on an empty list; the catch below turns that
                // into an AdapterError.
                trudiXml = InsertLogEntries(meterList, logs);

                // Adds one more progress step on top of 90 before the finally block reports 100.
                progressInfo.Progress = progressInfo.Progress + deltaProgress;
                progressInfo.Message = "Erstellung der Rückgabedatei abgeschlossen.";
                _actualProgressCallback(progressInfo);

                // clean up
                meterList = null;
                logs = null;

            }
            catch (Exception ex)
            {
                _logger.ErrorException("Laden der Daten fehlgeschlagen.", ex);
                adapterError = new AdapterError(ErrorType.Other, "LoadData failed");
            }
            finally
            {
                // The final message depends only on whether cancellation was requested; the
                // outcome of the load is carried by adapterError.
                if (ct.IsCancellationRequested)
                {
                    progressInfo.Message = "Laden der Daten abgebrochen.";
                }
                else
                {
                    progressInfo.Message = "Laden der Daten erfolgreich abgeschlossen.";
                }
                progressInfo.Progress = 100;
                _actualProgressCallback(progressInfo);
                _actualProgressInfo = null; //remove actual progress info
                _actualProgressCallback = null; //remove actual progress handle
            }

            return (trudiXml, adapterError);
        }

        /// <summary>
        /// Add Log Entries into Trudi.xml
        /// </summary>
        /// <param name="meterList"></param>
        /// <param name="logs"></param>
        /// <returns></returns>
        private XDocument InsertLogEntries(XDocument meterList, List<XDocument> logs)
        {
            // Built fresh on every call from nameSpaceList so the "ar" prefix in the queries below
            // resolves.
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            foreach (var nameSpace in nameSpaceList)
            {
                ns.AddNamespace(nameSpace.prefix, nameSpace.targetNamespace);
            }

            XDocument trudiXml;
            // The meter document is reloaded from its text, so the result is a separate tree and
            // meterList itself is not changed.
            if (meterList != null)
            {
                trudiXml = XDocument.Load(new System.IO.StringReader(meterList.ToString()));
            }
            else
            {
                // Without meter data, the first log document serves as the frame: it is copied
                // through a reader and all its LogEntry elements are removed, because the loop
                // below adds that document's entries again together with those of all other log
                // documents.
                trudiXml = XDocument.Load(logs.First().CreateReader());
                var node = trudiXml.XPathSelectElement("//ar:LogEntry", ns);
                while (node != null)
                {
                    node.Remove();
                    node = trudiXml.XPathSelectElement("//ar:LogEntry", ns);
                }
            }

            // Log entries are inserted in front of the first MeterReading element.
            XElement startNode = trudiXml.XPathSelectElement("//ar:MeterReading", ns);

            // falls ohne MeterReading nur LogEntry gelesen wird
            if (startNode == null)
            {
                // When there is no MeterReading, a marker element is added right after tariffName
                // and used as the insertion point instead. If tariffName is missing too,
                // AddAfterSelf is called on null and the exception reaches the catch in
                // DoLoadData.
                startNode = trudiXml.XPathSelectElement("//ar:tariffName", ns);
                startNode.AddAfterSelf(new XElement("ZalrizaTempNode"));
                startNode = trudiXml.XPathSelectElement("//ZalrizaTempNode", ns);
            }


            // Each entry goes directly before the same fixed node, so entries end up in the order
            // of the logs list and, within each document, in document order.
            foreach (var log in logs)
            {
                foreach (var logEntry in log.XPathSelectElements("//ar:LogEntry", ns))
                {
                    // The entry still belongs to its log document, so LINQ to XML adds a copy
                    // rather than moving it.
                    startNode.AddBeforeSelf(logEntry);
                }
            }

            // The marker has no namespace, so it is found without a prefix; it exists only on the
            // tariffName path and is removed before returning.
            startNode = trudiXml.XPathSelectElement("//ZalrizaTempNode", ns);

            if (startNode != null)
            {
                startNode.Remove();
            }
        
            return trudiXml;
        }

        /// <summary>
        /// Read Log Data
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ct"></param>
        /// <param name="lastLogEntry"></param>
        /// <returns></returns>
        private async Task<(List<XDocument>, AdapterError)> ReadLogData(AdapterContextZalriza ctx, CancellationToken ct, DateTime? lastLogEntry)
        {
            AdapterError adapterError = null;
            List<XDocument> logs = new List<XDocument>();

            // Each recursion level builds its own namespace manager from nameSpaceList.
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());

            //append name spaces 
            foreach (var nameSpace in nameSpaceList)
                ns.AddNamespace(nameSpace.prefix, nameSpace.targetNamespace);

            (XDocument, AdapterError) readout = (null, null);

            // A single attempt; the loop leaves with the last result whether it succeeded or not.
            for (int rep = 0; rep < 1; ++rep)
            {
                readout = await Task.Run(() => DoReadOut(ctx, ct));

                if (null == readout.Item2)
                    break;
            }

            // A failed readout returns its error, which aborts the whole log read; an empty one
            // returns an empty list.
            if (null != readout.Item2 || null == readout.Item1)
                return (logs, readout.Item2);

            // The number of LogEntry elements decides whether the period is complete. A document
            // without any entries is not added, so a quiet day contributes nothing to logs.
            var logEntries = readout.Item1.XPathSelectElements("//ar:LogEntry", ns);
            int count = logEntries.Count();

            if (0 < count)
                logs.Add(readout.Item1);

            // all entries of the period have been delivered
            if (count < _maxLimitForLog)
                return (logs, adapterError);

            // limit reached: read the remaining entries starting at the last timestamp
            var ctxLogValues = new AdapterContextZalriza()
            {
                AnalysisProfile = ctx.AnalysisProfile,
                BillingPeriod = ctx.BillingPeriod,
                Contract = ctx.Contract,
                End = ctx.End
            };

            // Timestamp of the last entry on this page; the next page starts there and keeps the
            // same End, e.g. a page ending at 14:32 leads to a request from 14:32 to the original
            // window end.
            string dateTime = logEntries.Last().XPathSelectElement("ar:LogEvent/ar:timestamp", ns).Value;

            // When the timestamp cannot be parsed, paging stops and only the pages read so far are
            // returned, without an error.
            if (!DateTime.TryParse(dateTime, out DateTime startDateTime))
                return (logs, adapterError);

            ctxLogValues.Start = startDateTime;
            ctxLogValues.WithData = ctx.WithData;
            ctxLogValues.WithLogdata = ctx.WithLogdata;

            // Paging must move forward: if the new start is not later than the start used for this
            // page, a full page shares one timestamp and further reads would return the same
            // entries again. The exception is not caught here and reaches the catch in DoLoadData.
            if (null != lastLogEntry && startDateTime.CompareTo(lastLogEntry.Value) <= 0)
            {
                throw new ArgumentOutOfRangeException($"Abfrage der Logeinträge fehlgeschlagen. Zu viele Einträge für {dateTime} vorhanden");
            }

            // Recursive call with this page's start as the lower bound; it returns the remaining
            // pages, or an error that is passed on below.
            var resultResponse = await Task.Run(() => ReadLogData(ctxLogValues, ct, startDateTime));

            if (null != resultResponse.Item1 && 0 < resultResponse.Item1.Count)
            {
                logs.AddRange(resultResponse.Item1);
            }

            // The pages read so far are returned even when the deeper call reports an error;
            // DoLoadData then discards them by throwing.
            return (logs, resultResponse.Item2);
        }

        /// <summary>
        /// Read out data
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        private async Task<(XDocument, AdapterError)> DoReadOut(AdapterContextZalriza ctx, CancellationToken ct)
        {
            AdapterError adapterError = null;
            XDocument trudiXml = null;

            try
            {
                // Every failure inside this try, including a non-success status or unparsable XML,
                // is caught below and reported as the second tuple item instead of being thrown.
                if (string.IsNullOrEmpty(baseUri)) { throw new ArgumentNullException("baseUri is null or empty"); }

                // Build Uri
                string uri = baseUri + string.Format(_getPocTemplate, userId, GetRequestUri(ctx));
                // call service
                var response = (await GetAsync(uri, ct)).Item2;

                // convert problems
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Readout failed " + response.StatusCode);

                string contentResult = await response.Content.ReadAsStringAsync();

                _logger.Debug("Trudi XML:\n" + contentResult);

                // The body is parsed into a new XDocument; a body that is not well-formed XML
                // throws into the catch below, leaving trudiXml null.
                using (var sReader = new System.IO.StringReader(contentResult))
                {
                    trudiXml = XDocument.Load(sReader);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("LoadData failed: " + ex.ToString());
                // Callers see only this generic message; details are written to the log.
                adapterError = new AdapterError(ErrorType.Other, "Laden der Daten fehlgeschlagen.");
            }

            return (trudiXml, adapterError);
        }

        /// <summary>
        /// Create Get Current Register Values
        /// </summary>
        /// <param name="contract"></param>
        /// <param name="ct"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public override async Task<(XDocument, AdapterError)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            AdapterError adapterError = null;
            XDocument trudiXml = null;

            var progressInfo = new ProgressInfo("Auslesen der aktuellen Register gestartet.");
            progressInfo.Progress = -1;

            try
            {
                _actualProgressCallback = progressCallback;   // save as actual progress callback
                _actualProgressInfo = progressInfo; // and provide information about actual progress handle into the actual progressInfo as reference                            
                _actualProgressCallback(progressInfo); // call callback first time

                // A null contract is checked before the URI is built, because GetRequestUri reads
                // contract.Description.
                if (null == contract)
                {
                    _logger.Error("ContractInfo is null");
                    throw new ArgumentException("ContractInfo is null");
                }

                if (string.IsNullOrEmpty(baseUri)) { throw new ArgumentNullException("baseUri is null or empty"); }

                // Build Uri
                string uri = baseUri + string.Format(_getPocTemplate, userId, GetRequestUri(contract));

                // call service
                var response = (await GetAsync(uri, ct)).Item2;

                // convert problems
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Readout failed " + response.StatusCode);

                string contentResult = await response.Content.ReadAsStringAsync();

                _logger.Debug("Trudi XML:\n" + contentResult);

                // progress in percentage
                progressInfo.Progress = 33;
                progressInfo.Message = "Auslesen der Daten abgeschlossen.";
                _actualProgressCallback(progressInfo);

                // The lastreading response is returned as parsed XML without further conversion.
                using (var sReader = new System.IO.StringReader(contentResult))
                {
                    trudiXml = XDocument.Load(sReader);
                }

                // progress in percentage
                progressInfo.Progress = 66;
                progressInfo.Message = "Konvertierung der Daten abgeschlossen.";
                _actualProgressCallback(progressInfo);
            }
            catch (Exception ex)
            {
                _logger.Error("GetCurrentRegisterValues failed: " + ex.ToString());
                adapterError = new AdapterError(ErrorType.Other, "Auslesen der aktuellen Daten fehlgeschlagen.");
            }
            finally
            {
                progressInfo.Message = "Auslesen der aktuellen Daten abgeschlossen.";
                progressInfo.Progress = 100;
                _actualProgressCallback(progressInfo);
                _actualProgressInfo = null; //remove actual progress info
                _actualProgressCallback = null; //remove actual progress handle
            }

            return (trudiXml, adapterError);
        }

        public override async Task<(List<FirmwareVersion>, AdapterError)> LoadSmgwInfo(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            AdapterError adapterError = null;
            cSmgwInfo smgwInfo = null;

            var progressInfo = new ProgressInfo("Informationen über das SMGW werden abgerufen");
            progressInfo.Progress = -1;

            try
            {
                // Checked before the callback fields are set, so on an empty baseUri the finally
                // block reads _actualProgressCallback as it stood before this call.
                if (string.IsNullOrEmpty(baseUri)) { throw new ArgumentNullException("baseUri is null or empty"); }

                // Build Uri
                string uri = baseUri + string.Format(_getPocTemplate, userId, _usageDict[eRequestType.smgwinfo]);

                _actualProgressCallback = progressCallback;   // save as actual progress callback
                _actualProgressInfo = progressInfo; // and provide information about actual progress handle into the actual progressInfo as reference                            
                _actualProgressCallback(progressInfo); // call callback first time

                // call service
                var response = (await GetAsync(uri, ct)).Item2;

                // convert problems
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Readout failed " + response.StatusCode);

                string contentResult = await response.Content.ReadAsStringAsync();

                _logger.DebugFormat("SmgwInfo XML:\n{0}", contentResult);

                // progress in percentage
                progressInfo.Progress = 33;
                progressInfo.Message = "Auslesen der Daten abgeschlossen.";
                _actualProgressCallback(progressInfo);

                // Only the single firmwareVersion of the parsed info is copied into a
                // FirmwareVersion.
                smgwInfo = cSmgwInfo.GenerateSmgwInfo(contentResult);

                var fwVersion = new FirmwareVersion();
                fwVersion.Version = smgwInfo.firmwareVersion.version;
                fwVersion.Component = smgwInfo.firmwareVersion.component;
                fwVersion.Hash = smgwInfo.firmwareVersion.hash;

                // Appended to the inherited fwVersions list, so each successful call adds one more
                // entry to the same list that is returned.
                fwVersions.Add(fwVersion);

                // progress in percentage
                progressInfo.Progress = 66;
                progressInfo.Message = "Konvertierung der Daten abgeschlossen.";
                _actualProgressCallback(progressInfo);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("GetSmgwInfo failed", ex);
                adapterError = new AdapterError(ErrorType.Other, "Abruf der SMGW-Informationen fehlgeschlagen.");
            }
            finally
            {
                progressInfo.Message = "Informationen über das SMGW abgerufen.";
                progressInfo.Progress = 100;

                _actualProgressCallback(progressInfo);
                _actualProgressInfo = null; //remove actual progress info
                _actualProgressCallback = null; //remove actual progress handle
            }

            // The inherited list is returned on failure as well, with whatever entries it already
            // held.
            return (fwVersions, adapterError);
        }

        /// <summary>
        /// Create Request
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private string GetRequestUri(AdapterContextZalriza ctx)
        {
            // Builds the data request. With WithLogdata true and WithData false, the flags become
            // "log=true&readings=false", because bool.ToString gives "True"/"False" and is
            // lowercased.
            string uriParameters = _usageDict[eRequestType.data];

            // Start and End are converted to UTC before formatting with _dateTimeFormatter, so
            // local times in the context are sent as UTC. The contract Description is used as the
            // usagepoint value.
            uriParameters = string.Format(uriParameters,
                    ctx.Contract.Description,
                    ctx.WithLogdata.ToString().ToLower(),
                    ctx.WithData.ToString().ToLower(),
                    ctx.Start.ToUniversalTime().ToString(_dateTimeFormatter),
                    ctx.End.ToUniversalTime().ToString(_dateTimeFormatter),
                    _bReadSignature.ToString().ToLower());

            return uriParameters;
        }

        /// <summary>
        /// Create Request
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        private string GetRequestUri(ContractInfo contract)
        {
            // Builds the lastreading request with the contract Description as usagepoint, e.g.
            // Description "MP1" gives "lastreading&usagepoint=MP1".
            return string.Format(_usageDict[eRequestType.currentRegisterValues], contract.Description);
        }
    }
}
