/*
 * Reads a smart meter gateway over a JSON-over-HTTP interface and turns the answers into TRuDI
 * contracts or an XML usage-point document. Every request is a JSON body posted to one URL built
 * from baseUri and userId, and the responses are parsed into schema classes. LoadSmgwInfo must run
 * first: it stores the gateway info and fills fwVersions, and LoadUsagePointInfo refuses to work
 * without them. LoadData and GetCurrentRegisterValues both go through DoLoadData, which reads the
 * usage point info, then log entries if asked for, then the readings of each chosen database, and
 * aggregates them into one usage point before serializing it. Progress is reported through
 * sProgressInfo, which maps each phase onto its own part of 0 to 100. Failures are caught and
 * returned as AdapterError values instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using IVU.Http;
using IVU.Http.Headers;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests;
using TRuDI.HanAdapter.EvteLix.JsonAdapter.SchemaClasses;
using TRuDI.HanAdapter.EvteLix.Logging;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter
{
    public class HanAdapterJsonAdapter : AbstractHanAdapterEvteLix
    {
        /// <summary>
        /// Media type used both in the StringContent constructor and again as the explicit
        /// Content-Type header of every request.
        /// </summary>
        private const string _contentType = "application/json";
        /// <summary>
        /// URL template "{baseUri}/{userId}/json". Every request in this class is posted to this
        /// same address, and only the JSON body tells the operations apart.
        /// </summary>
        private const string _pocTemplate = "{0}/{1}/json";

        /// <summary>
        /// Written as the string "0" into the powerOfTenMultiplier of every reading type that
        /// DoReadOut creates.
        /// </summary>
        private const string POWER_OR_TEN_MULTIPLIER = "0";

        /// <summary>
        /// Default length of one measurement period in seconds: 900 s is 15 minutes. It becomes the
        /// duration of each interval reading's timePeriod.
        /// </summary>
        private const uint MEASUREMENT_PERIOD_DEFAULT = 900;
        /// <summary>
        /// Measurement period for gas channels in seconds: 3600 s is one hour. It replaces the
        /// default when GetServiceCategoryType classifies the channel OBIS as gas.
        /// </summary>
        private const uint MEASUREMENT_PERIOD_GAS = 3600;
        /// <summary>
        /// Largest number of days one readings request may span. ReadMeterReadingsByDBType passes
        /// it to CalculateDaysSteps to cut a long range into slices.
        /// </summary>
        private const int MAX_REQUEST_DURATION_METERING = 14;
        /// <summary>
        /// Slice length in days used instead of 14 when the usage point reports the transparency
        /// bit or the contract is Import_independent, so each request then covers at most one day.
        /// </summary>
        private const int MAX_REQUEST_DURATION_METERING_TRANSPARENCY = 1;

        /// <summary>
        /// Service category written into a new usage point before the origin database's first
        /// channel is checked. It stays in place when there are no channels or the OBIS cannot be
        /// classified.
        /// </summary>
        private readonly eServiceCategoryKind SERVICE_CATEGORY_KIND;

        // aus dem GET-SMGW-Info
        private cSmgwInfo _smgwInfo;

        /// <summary>
        /// Maps one phase of a readout onto the range rangeFrom to rangeTo of a ProgressInfo.
        /// Several instances can share the same ProgressInfo object, so the progress value carries
        /// over from one phase to the next.
        /// </summary>
        private class sProgressInfo
        {
            public int rangeFrom;
            public int rangeTo;

            /// <summary>
            /// Width of the phase's range, for example 11 to 50 gives 39. Callers divide it among
            /// sub-steps.
            /// </summary>
            public int Difference =>
                this.rangeTo - this.rangeFrom;

            public Action<ProgressInfo> progressCallback;
            public ProgressInfo progressInfo;

            /// <summary>
            /// Only the upper bound is enforced. A value below rangeFrom, including the starting
            /// -1, is passed on unchanged.
            /// </summary>
            public void Invoke()
            {
                // begrenze Wert Obergrenze
                if (this.progressInfo.Progress > this.rangeTo)
                    this.progressInfo.Progress = this.rangeTo;
                // The callback is invoked directly, so a null progressCallback raises a
                // NullReferenceException here.
                this.progressCallback.Invoke(this.progressInfo);
            }
        }

        /// <summary>
        /// Posts the SMGW info request, stores the parsed gateway info in _smgwInfo, and appends
        /// two entries to fwVersions: the gateway firmware and an "M2M-Interface" entry holding the
        /// raw interface version string.
        /// </summary>
        public override async Task<(List<FirmwareVersion>, AdapterError)> LoadSmgwInfo(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            try
            {
                string jsonRequest = new cSmgwInfoRequest().GetJsonRequest();

                var sc = new StringContent(jsonRequest, Encoding.Default, _contentType);
                sc.Headers.ContentType = new MediaTypeHeaderValue(_contentType);
                _logger.Debug("Request: " + jsonRequest);

                // PostAsync returns a pair whose Item2 is the HTTP response. Only its status code
                // is checked here.
                var res = await this.PostAsync(string.Format(_pocTemplate, this.baseUri, this.userId), sc, ct).ConfigureAwait(false);
                var response = res.Item2;
                if (!response.IsSuccessStatusCode)
                {
                    // The exception is caught below, and the method then returns fwVersions in
                    // whatever state it has reached, together with an error.
                    throw new Exception("Readout failed " + response.StatusCode);
                }

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var mResp = cSmgwInfoResponse.CreateInstance(content);

                // LoadUsagePointInfo refuses to run while this field is still null, so this
                // assignment is what allows the later readouts.
                this._smgwInfo = mResp.smgwInfo;

                var fw = new FirmwareVersion()
                {
                    Component = this._smgwInfo.firmwareInfo.component,
                    Version = this._smgwInfo.firmwareInfo.version,
                    Hash = this._smgwInfo.firmwareInfo.hash
                };
                // The gateway firmware entry goes in before the M2M entry. LoadUsagePointInfo
                // takes fwVersions[0].Version as the SMGW firmware version, so this order matters.
                this.fwVersions.Add(fw);

                // Interface Version extrahieren
                try
                {
                    // A string that is not a valid version only gets logged, and InterfaceVersion
                    // keeps its previous value. The M2M entry below is still added with the raw
                    // string.
                    this.InterfaceVersion = new Version(mResp.interfaceVersion);
                }
                catch (Exception ex)
                {
                    _logger.DebugException("Error parsing Interface-Version", ex);
                }

                this.fwVersions.Add(new FirmwareVersion
                {
                    Component = "M2M-Interface",
                    Version = mResp.interfaceVersion
                });
                return (this.fwVersions, null);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("LoadSmgwInfo failed", ex);
                // Whatever was added to fwVersions before the failure is still returned next to
                // the error.
                return (this.fwVersions, new AdapterError(ErrorType.Other, $"Abruf der SMGW-Informationen fehlgeschlagen."));
            }
        }

        // Laden der verfügbaren Verträge von SMGW
        public override async Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(
            CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {
            // A progress of -1 is sent with the start message before any request is made.
            var progressInfo = new ProgressInfo("Auslesen der Vertragsdaten wurde gestartet.");
            progressInfo.Progress = -1;
            var contracts = new List<ContractInfo>();
            AdapterError adapterError = null;

            try
            {
                // init ActualProgress
                this._actualProgressCallback = progressCallback;
                this._actualProgressInfo = progressInfo;
                this._actualProgressCallback.Invoke(progressInfo);

                // prepare Request
                string jsonRequest = new cUserInfoRequest().GetJsonRequest();

                var sc = new StringContent(jsonRequest, Encoding.Default, _contentType);
                sc.Headers.ContentType = new MediaTypeHeaderValue(_contentType);
                _logger.Debug("Request: " + jsonRequest);

                // Post Request
                var res = await this.PostAsync(
                        string.Format(_pocTemplate, this.baseUri, this.userId),
                         sc,
                         ct)
                                     .ConfigureAwait(false);

                var response = res.Item2;
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Readout failed " + response.StatusCode);
                    throw new Exception("Readout failed " + response.StatusCode);
                }

                // 33 marks that the POST succeeded. The remaining usage points share most of the
                // rest of the range.
                progressInfo.Progress = 33;
                progressInfo.Message = "Auslesen erfolgreich.";
                this._actualProgressCallback.Invoke(progressInfo);

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var mResp = cUserInfoResponse.CreateInstance(content);

                // Throwing here sends control to the catch block, so the caller gets an empty
                // contract list together with an AdapterError.
                if (mResp.userInfo == null || mResp.userInfo.usagePoints == null)
                {
                    _logger.Error("Readout failed, userInfo or usagePoints are null");
                    throw new ArgumentNullException("userInfo or usagePoints are null");
                }

                var userInfo = mResp.userInfo;
                var progressvalue = 0;
                if (userInfo.usagePoints.Count > 0)
                {
                    // Integer division binds before the subtraction. With 3 usage points, 77 / 3 =
                    // 25 and minus 1 gives 24 per point; with 1 point the step is 76.
                    progressvalue = 77 / userInfo.usagePoints.Count - 1;
                }
                else
                {
                    // With no usage points the loop below does nothing, and the method returns an
                    // empty list without an error.
                    _logger.Info("Es sind keine TAFs für den LV konfiguriert");
                }

                foreach (cUsagePoint usagePoint in userInfo.usagePoints)
                {
                    var contract = new ContractInfo();

                    // tafNumber is read as a hexadecimal string, so "1" becomes 1 and "0A" becomes
                    // 10, and the number is then cast to TafId. A non-hex value throws, and the
                    // catch keeps only the contracts built so far.
                    contract.TafId = (TafId)int.Parse(usagePoint.tafNumber, NumberStyles.HexNumber);

                    contract.TafName = usagePoint.usagePointId;
                    contract.Description = usagePoint.usagePointName;

                    var meters = new List<string>();
                    foreach (var meter in usagePoint.meters)
                        meters.Add(meter.meterId);

                    contract.Meters = meters;
                    contract.MeteringPointId = usagePoint.meteringPointId;
                    contract.SupplierId = usagePoint.deliveryId;
                    // Drops the last three characters of userId, the length of ".sm", without
                    // checking that they are ".sm": "abc.sm" becomes "abc". A userId shorter than
                    // three characters throws and ends up in the catch.
                    contract.ConsumerId = this.userId.Substring(0, this.userId.Length - ".sm".Length);

                    // Contract begin and end are parsed with the current culture and no style
                    // flags, while billing periods below use AssumeUniversal.
                    if (!string.IsNullOrEmpty(usagePoint.startTime))
                        contract.Begin = DateTime.Parse(usagePoint.startTime);
                    if (!string.IsNullOrEmpty(usagePoint.endTime))
                        contract.End = DateTime.Parse(usagePoint.endTime);

                    var billingPeriods = new List<BillingPeriod>();
                    foreach (var billingPeriod in usagePoint.billingPeriods)
                    {
                        // A billing period without an end time is added as open-ended, with only
                        // Begin set.
                        if (string.IsNullOrEmpty(billingPeriod.endTime))
                        {
                            // With AssumeUniversal, a time string without an offset is taken as
                            // UTC, and DateTime.Parse returns it converted to local time.
                            DateTime startTime = DateTime.Parse(billingPeriod.startTime,
                                styles: System.Globalization.DateTimeStyles.AssumeUniversal);

                            billingPeriods.Add(new BillingPeriod { Begin = startTime });
                        }
                        else
                        {
                            DateTime startTime = DateTime.Parse(billingPeriod.startTime,
                                styles: System.Globalization.DateTimeStyles.AssumeUniversal);
                            DateTime endTime = DateTime.Parse(billingPeriod.endTime,
                                styles: System.Globalization.DateTimeStyles.AssumeUniversal);


                            billingPeriods.Add(new BillingPeriod { Begin = startTime, End = endTime });
                        }
                    }
                    contract.BillingPeriods = billingPeriods;

                    contracts.Add(contract);

                    // After the source contract, a derived DailyValue contract is appended for
                    // usage points that offer on-demand delivery, are not already DailyValue, and
                    // are not disabled. It reuses the capture time of the usage point.
                    if (usagePoint.hasOnDemandDeliveryRef && contract.TafId != TafId.DailyValue && usagePoint.tafState != eTafState.Disabled)
                    {
                        // hat onDemandDeliveryRef (Lastgang jetzt?)
                        _logger.Debug($"Generating a Taf6 for {usagePoint.usagePointId}");
                        var taf6Variant = GenerateTaf6(contract, usagePoint.captureTime);
                        contracts.Add(taf6Variant);
                    }
                    progressInfo.Progress += progressvalue;
                    progressInfo.Message = "Daten werden aufbereitet...";
                    this._actualProgressCallback.Invoke(progressInfo);
                }

            }
            catch (Exception ex)
            {
                // Contracts added before the failure stay in the list that is returned next to
                // this error.
                adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-Informationen fehlgeschlagen.");
                _logger.ErrorException("Abruf der SMGW-Informationen fehlgeschlagen", ex);
            }
            finally
            {
                // deinit ActualProgress
                progressInfo.Message = "Lesen des Vertrags ist abgeschlossen.";
                progressInfo.Progress = 100;
                this._actualProgressCallback.Invoke(progressInfo);
                this._actualProgressInfo = null;
                this._actualProgressCallback = null;

            }
            return (contracts, adapterError);
        }

        /// <summary>
        /// Historical readout: the time range and the log option come from ctx, and the work is
        /// done by DoLoadData with currentData false.
        /// </summary>
        public override async Task<(XDocument, AdapterError)> LoadData(
            AdapterContext ctx, CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {
            return await this.DoLoadData(ctx, false, ct, progressCallback).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a context that has only the contract and no logs. With currentData true the time
        /// range stays null, which makes ReadMeterReadingsByDBType ask for the last reading instead
        /// of a time range.
        /// </summary>
        public override async Task<(XDocument, AdapterError)> GetCurrentRegisterValues(
            ContractInfo contract, CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {
            AdapterContext adapterContext = new AdapterContext();
            adapterContext.Contract = contract;
            adapterContext.WithLogdata = false;

            return await this.DoLoadData(adapterContext, true, ct, progressCallback).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the readout in phases, each only if the previous one left no error: usage point
        /// info at progress 0 to 10, logs at 11 to 50, readings up to 95, and the XML conversion at
        /// the end, which reports 100. On any error the document is null and the error is returned.
        /// </summary>
        private async Task<(XDocument, AdapterError)> DoLoadData(
            AdapterContext ctx, bool currentData, CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {
            // Infos für Actualprogress
            sProgressInfo myProgress = new sProgressInfo() { progressCallback = progressCallback };
            var progressInfo = new ProgressInfo("Laden der Daten wurde gestartet.");
            progressInfo.Progress = -1;
            myProgress.progressInfo = progressInfo;

            // DB-INFOs
            List<cDatabaseInfo> databases = null;

            Usagepoints usagepoints = new Usagepoints();
            AdapterError adapterError = null;
            XDocument doc = new XDocument();

            // Both values stay null for current data. The null range is what selects the
            // last-reading request further down.
            DateTime? fromTimeReadings = null;
            DateTime? toTimeReadings = null;
            if (!currentData)
            {
                fromTimeReadings = ctx.Start;
                toTimeReadings = ctx.End;
            }

            bool transparencyBit = false;

            try
            {
                // The usage point phase uses 0 to 10 of the progress bar.
                myProgress.rangeFrom = 0; myProgress.rangeTo = 10;
                (var loadedDatabases, transparencyBit, AdapterError usagePointError) = await this.LoadUsagePointInfo(ctx.Contract, usagepoints, ct, myProgress).ConfigureAwait(false);
                // An error returned by LoadUsagePointInfo is replaced by a more general message,
                // and databases stays null.
                if (usagePointError != null)
                {
                    adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-Usagepoint-Infos fehlgeschlagen.");
                    _logger.Error($"Abruf der SMGW-Usagepoint-Infos fehlgeschlagen. {usagePointError.Message}");
                }
                else
                    databases = loadedDatabases;
            }
            catch (Exception ex)
            {
                adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-Usagepoint-Infos fehlgeschlagen. Msg: {ex.Message}");
                _logger.ErrorException("Abruf der SMGW-Usagepoint-Infos fehlgeschlagen.", ex);
            }

            // Logs are read only for a historical readout that asks for them, and only if usage
            // point loading succeeded, which guarantees that UsagePoint[0] exists.
            if (adapterError == null && ctx.WithLogdata && !currentData)
            {
                // Read Logentries
                try
                {
                    myProgress.rangeFrom = 11;
                    myProgress.rangeTo = 50;
                    // GetValueOrDefault only unwraps the values here, because for non-current data
                    // both were taken from ctx.
                    AdapterError logError = await this.ReadLogEntries(fromTimeReadings.GetValueOrDefault(), toTimeReadings.GetValueOrDefault(),
                    usagepoints.UsagePoint[0], ct, myProgress).ConfigureAwait(false);
                    if (logError != null)
                    {
                        adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-Logeinträge fehlgeschlagen.");
                        _logger.Error($"Abruf der SMGW-Logeinträge fehlgeschlagen. {logError.Message}");
                    }
                }
                catch (Exception ex)
                {
                    adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-Logeinträge fehlgeschlagen. Msg: {ex.Message}");
                    _logger.ErrorException("Abruf der SMGW-Logeinträge fehlgeschlagen.", ex);
                }

            }

            // Reports the progress reached so far once between the usage point or log phase and
            // the readings phase.
            myProgress.Invoke();

            // Read Meters
            try
            {
                if (adapterError == null)
                {
                    // The readings phase starts one above the progress already reached. After the
                    // log phase ends at 50, it spans 51 to 95, a width of 44.
                    myProgress.rangeFrom = myProgress.progressInfo.Progress + 1;
                    myProgress.rangeTo = 95;

                    // Zwischenspeicher für die aggregierten MeterReadings
                    Dictionary<string, MeterReadingExtension> meterReadingTotalList = new Dictionary<string, MeterReadingExtension>();

                    // Divides by the number of databases the gateway reports, not by the number
                    // selected for readout. For example, 44 spread over 4 databases gives 11 each.
                    // With zero databases this raises DivideByZeroException, which the catch below
                    // reports as a MeterReadings error.
                    decimal difference = Convert.ToDecimal(myProgress.Difference) / databases.Count;
                    decimal valueProgress = myProgress.rangeFrom;

                    List<cDatabaseInfo> dbs = GetDatabasesForReadout(ctx, currentData, databases);
                    // The null-conditional access allows for null entries, which
                    // GetDatabasesForReadout leaves when Find does not match a database type.
                    if (currentData && ctx.Contract.TafId == TafId.Import_independent && !dbs.Exists(x => x?.databaseType == eDatabaseType.calculated))
                    {
                        dbs.Add(databases.Find(x => x.databaseType == eDatabaseType.calculated));
                    }

                    foreach (var db in dbs)
                    {
                        // Each database gets its own slice of width difference on the shared
                        // ProgressInfo, starting at the current rangeFrom.
                        sProgressInfo subProgress = new sProgressInfo()
                        { progressCallback = myProgress.progressCallback,
                            progressInfo = myProgress.progressInfo, 
                            rangeFrom = myProgress.rangeFrom, 
                            rangeTo = Convert.ToInt32(myProgress.rangeFrom + difference) };



                        AdapterError meterError =
                            await this.ReadMeterReadingsByDBType(ctx.Contract, meterReadingTotalList, fromTimeReadings, toTimeReadings, transparencyBit, 
                            db, ct, db.databaseType, subProgress).ConfigureAwait(false);
                        if (meterError != null)
                        {
                            adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-MeterReadings fehlgeschlagen.");
                            _logger.Error($"Abruf der SMGW-MeterReadings fehlgeschlagen. {meterError.Message}");
                            // The first failing database stops the loop. Its partial aggregates
                            // are thrown away, because they are only attached when there is no
                            // error.
                            break;
                        }
                        else // Erhöhung nur bei Erfolg
                        {
                            // Accumulating as a decimal avoids drift. Convert.ToInt32 rounds
                            // halves to even, so with a width of 11.5 from 51 the starts go 62.5
                            // to 62, 74, and 85.5 to 86.
                            valueProgress += difference;
                            myProgress.rangeFrom = Convert.ToInt32(valueProgress);
                            myProgress.progressInfo.Progress = myProgress.rangeFrom;
                        }
                    }

                    myProgress.progressInfo.Message = "Messwerte ausgelesen.";
                    myProgress.rangeFrom = myProgress.rangeTo + 1;
                    myProgress.Invoke();

                    // Readings are attached only if every database succeeded, giving one
                    // MeterReading per key of OBIS plus database type.
                    if (adapterError == null)
                    {
                        // Aggregieren und ans Usagepoint anfügen
                        usagepoints.UsagePoint[0].MeterReading = new List<MeterReadingExtension>();
                        foreach (var item in meterReadingTotalList)
                        {
                            usagepoints.UsagePoint[0].MeterReading.Add(item.Value);
                        }
                    }

                    // MeterReadingTotalList
                    meterReadingTotalList = null;
                }
            }
            catch (Exception ex)
            {
                adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-MeterReadings fehlgeschlagen.");
                _logger.ErrorException("Abruf der SMGW-MeterReadings fehlgeschlagen.", ex);
            }

            if (ct.IsCancellationRequested)
            {
                myProgress.progressInfo.Message = "Laden der Daten abgebrochen.";
            }
            else
            {
                myProgress.progressInfo.Message = "Laden der Daten abgeschlossen.";
            }

            (XDocument xDoc, AdapterError documentError) = (null, adapterError);
            // Conversion is tried only without an earlier error. Otherwise xDoc stays null and the
            // earlier error is what gets returned.
            if (adapterError == null)
            {
                try
                {
                    xDoc = ConvertUsagepointsToXML(usagepoints);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Converting XDocument failed", ex);
                    myProgress.progressInfo.Message = "Laden der Daten fehlgeschlagen.";
                    documentError = new AdapterError(ErrorType.Other, myProgress.progressInfo.Message);
                }
            }

            // 100 is reported on every path, after success, error or cancellation.
            myProgress.progressInfo.Progress = 100;
            myProgress.Invoke();

            return (xDoc, documentError);
        }

        /// <summary>
        /// Serializes the usage points with XmlSerializer into a string writer, logs that text at
        /// debug level, and parses it back into an XDocument for the caller.
        /// </summary>
        private XDocument ConvertUsagepointsToXML(Usagepoints usagepoints)
        {
            string strXML = "";
            using (cExtendedStringWriter stringWriter = new cExtendedStringWriter(Encoding.UTF8))
            {
                XmlSerializer usagepointSer = new XmlSerializer(usagepoints.GetType());
                usagepointSer.Serialize(stringWriter, usagepoints);
                strXML = stringWriter.ToString();
                _logger.Debug(strXML);
            }

            return XDocument.Parse(strXML);
        }


        /// <summary>
        /// Requires LoadSmgwInfo to have filled _smgwInfo. It posts a usage point info request for
        /// the contract, builds the one UsagePointExtension holding customer, SMGW, firmware,
        /// certificates, tariff and invoicing party, and returns the gateway's database list and
        /// transparency bit.
        /// </summary>
        private async Task<(List<cDatabaseInfo>, bool, AdapterError)> LoadUsagePointInfo(
            ContractInfo contract,
            Usagepoints usagepoints,
            CancellationToken ct,
            sProgressInfo progressInfo)
        {
            if (this._smgwInfo == null)
            {
                var adapterError = new AdapterError(ErrorType.Other,
                                                    $"Bitte zuerst LoadSmgwInfo aufrufen");
                // Without gateway info, an error is returned instead of an exception, and
                // DoLoadData then skips all later phases.
                return (null, false, adapterError);
            }

            // The usage point is looked up by the contract's TafName.
            string jsonRequest = new cUsagePointInfoRequest { usagePointId = contract.TafName }.GetJsonRequest();

            var sc = new StringContent(jsonRequest, Encoding.Default, _contentType);
            sc.Headers.ContentType = new MediaTypeHeaderValue(_contentType);

            // Moves progress half way through the phase. From the starting -1 with a range of 0 to
            // 10, it becomes -1 + 5 = 4.
            progressInfo.progressInfo.Progress += progressInfo.Difference / 2;
            progressInfo.progressInfo.Message = "Lese Vertragsdaten...";
            progressInfo.Invoke();

            _logger.Debug("Request: " + jsonRequest);
            var res = await this.PostAsync(string.Format(_pocTemplate, this.baseUri, this.userId ), sc, ct).ConfigureAwait(false);
            var response = res.Item2;
            if (!response.IsSuccessStatusCode)
            {
                // Unlike a parse failure, an HTTP failure is thrown and turned into an error by
                // DoLoadData's catch.
                throw new Exception("Readout failed " + response.StatusCode);
            }

            // .Result waits synchronously for the body instead of awaiting it.
            var content = response.Content.ReadAsStringAsync().Result;
            cUsagePointInfoResponse mResp = null;
            try
            {
                // A body that cannot be parsed is returned as an error rather than thrown.
                mResp = cUsagePointInfoResponse.CreateInstance(content);
            }
            catch (Exception ex)
            {
                var adapterError = new AdapterError(ErrorType.Other,
                                                    $"Abruf der SMGW-Usagepoint-Infos fehlgeschlagen.");
                _logger.ErrorException("Abruf der SMGW-Usagepoint-Infos fehlgeschlagen. ", ex);
                return (null, false, adapterError);
            }

            var databases = mResp.usagePointInfo.databases;

            usagepoints.UsagePoint = new List<UsagePointExtension>();
            var usagepoint = new UsagePointExtension();
            usagepoint.Customer = new Customer();
            usagepoint.SMGW = new SMGW();
            usagepoint.ServiceCategory = new ServiceCategory();
            usagepoint.ServiceCategory.kind = ((int)this.SERVICE_CATEGORY_KIND).ToString(); // default set default if there is no other information.

            #region ServiceKind - in MeterReading more information for every meter
            // The service category kind comes from the OBIS of the first channel of the origin
            // database. If that database or channel is missing, or the conversion throws, the
            // default from SERVICE_CATEGORY_KIND stays.
            if (databases != null && databases.Count > 0)
            {
                if (databases.Exists(x => x.databaseType == eDatabaseType.origin))
                {
                    var originDatabase = databases.Find(x => x.databaseType == eDatabaseType.origin);
                    if (originDatabase.channels != null && originDatabase.channels.Count > 0)
                    {
                        try
                        {
                            usagepoint.ServiceCategory.kind = ((int)GetServiceCategoryType(originDatabase.channels[0].obis)).ToString();
                        }
                        catch (Exception ex)
                        {
                            _logger.InfoException("Can not convert Obis to ServiceCategory.kind", ex);
                        }
                    }
                }
                    
            }
            #endregion

            usagepoint.usagePointId = mResp.usagePointInfo.usagePointId;

            // The full userId, including any suffix, is used here, whereas LoadAvailableContracts
            // strips three characters for ConsumerId.
            usagepoint.Customer.customerId = this.userId;
            usagepoint.SMGW.smgwId = this._smgwInfo.huid;

            // FirmwareVersion is taken from the first entry, which LoadSmgwInfo fills with the
            // gateway firmware. With an empty list, no firmware data is written.
            if (this.fwVersions != null && this.fwVersions.Count > 0)
            {
                usagepoint.SMGW.FirmwareVersion = this.fwVersions[0].Version;
                usagepoint.SMGW.FirmwareComponent = new List<FirmwareComponent>();
                foreach (var item in this.fwVersions)
                {
                    usagepoint.SMGW.FirmwareComponent.Add(new FirmwareComponent()
                    {
                        checksum = item.Hash,
                        name = item.Component,
                        version = item.Version
                    });
                }
            }


            usagepoint.Certificate = new List<Certificate>();
            // Certificate ids count up from 1. The HAN TLS certificate is id 1 with type 3, and
            // each WAN entry adds a signature certificate of type 1 and a sub-CA certificate of
            // type 2. With two WAN entries the ids run 1 to 5.
            byte certid = 1;
            Certificate certificate = new Certificate()
            {
                certId = certid,
                certType = 3,
                certContent = cStringConverter.StringToByteArray(this._smgwInfo.certificates.han.tls)
            };
            usagepoint.Certificate.Add(certificate);


            foreach (var item in this._smgwInfo.certificates.wan)
            {
                certid++;
                var sigCertificate = new Certificate()
                {
                    certId = certid,
                    certType = 1,
                    certContent = cStringConverter.StringToByteArray(item.sig)
                };
                usagepoint.Certificate.Add(sigCertificate);

                certid++;
                var subCaCertificate = new Certificate()
                {
                    certId = certid,
                    certType = 2,
                    certContent = cStringConverter.StringToByteArray(item.subca)
                };
                usagepoint.Certificate.Add(subCaCertificate);
            }

            // The SMGW lists the ids of all certificates in the order they were added above.
            usagepoint.SMGW.certId = new List<byte>();
            foreach (var item in usagepoint.Certificate)
            {
                usagepoint.SMGW.certId.Add(item.certId);
            }

            usagepoint.tariffName = mResp.usagePointInfo.usagePointName;

            if (!string.IsNullOrEmpty(mResp.usagePointInfo.tafProfile))
                usagepoint.VendorConfig = new VendorConfig() { tafProfile = mResp.usagePointInfo.tafProfile };

            // The invoicing party is the first EMT if the usage point lists any, and otherwise the
            // contract's SupplierId.
            if (mResp.usagePointInfo.emts != null && mResp.usagePointInfo.emts.Count > 0)
                usagepoint.InvoicingParty = new InvoicingParty()
                {
                    invoicingPartyId = mResp.usagePointInfo.emts[0]
                };
            else
                usagepoint.InvoicingParty = new InvoicingParty()
                {
                    invoicingPartyId = contract.SupplierId
                };

            usagepoints.UsagePoint.Add(usagepoint);

            progressInfo.progressInfo.Message = "Vertragsdaten ausgelesen.";
            // The phase ends exactly at its rangeTo, 10 in DoLoadData.
            progressInfo.progressInfo.Progress = progressInfo.rangeTo;
            progressInfo.Invoke();

            // The transparency bit chosen here later decides whether readings are requested in
            // one-day slices.
            return (databases, mResp.usagePointInfo.transparencyBit, null);
        }

        /// <summary>
        /// Copies the contract as a DailyValue contract. Its billing periods are daily capture
        /// instants derived from the source contract's begin, end and captureTime.
        /// </summary>
        private ContractInfo GenerateTaf6(ContractInfo input, TimeSpan captureTime) =>
        new ContractInfo {
            TafId = TafId.DailyValue,
            Begin = input.Begin,
            ConsumerId = input.ConsumerId,
            Description = input.Description,
            End = input.End,
            MeteringPointId = input.MeteringPointId,
            Meters = input.Meters,
            SupplierId = input.SupplierId,
            TafName = input.TafName,
            BillingPeriods = CalculateTaf6BillingPeriods(input.Begin, input.End, captureTime)
        };




        /// <summary>
        /// Builds one billing period per day at the capture time of day. Each period has Begin
        /// equal to End, except the last, whose End is null. With a begin of day 1 at 10:00, a
        /// capture time of 00:00 and an end of day 4 at 05:00, the periods are day 2, day 3 and an
        /// open day 4.
        /// </summary>
        private List<BillingPeriod> CalculateTaf6BillingPeriods(DateTime startOfTaf, DateTime? endOfTaf, TimeSpan captureTime) {
            var billingPeriods = new List<BillingPeriod>();

             // Only the hours, minutes and seconds of captureTime are used, taken on the start day
             // as local time. Its days component is ignored.
             var nextCaptureTimeStamp = new DateTime(startOfTaf.Year, startOfTaf.Month, startOfTaf.Day,  captureTime.Hours, captureTime.Minutes, captureTime.Seconds, DateTimeKind.Local);

            // A missing end or an end in the future is clamped to the current time.
            var endOfTaf6Variant = endOfTaf.GetValueOrDefault(DateTime.Now);
            if (endOfTaf6Variant > DateTime.Now) {
                endOfTaf6Variant = DateTime.Now;
            }

            // ClosedInterval aus [startOfTaf, startOfTaf + captureTime[ bilden
            // und von da aus auf den Tagen im Raster der Captureuhrzeit erzeugen, bis zum realem Endzeitpunkt
            do {
                // Capture times at or before the start are skipped. The continue jumps to the
                // while test, so if the end comes before the first later capture time the list
                // stays empty.
                if (startOfTaf >= nextCaptureTimeStamp) {
                    nextCaptureTimeStamp = nextCaptureTimeStamp.AddDays(1);
                    continue;
                }

                BillingPeriod bp = new BillingPeriod {Begin = nextCaptureTimeStamp, End = nextCaptureTimeStamp};
                nextCaptureTimeStamp = nextCaptureTimeStamp.AddDays(1);
                // The period whose next capture would reach the end is left open-ended.
                if (nextCaptureTimeStamp >= endOfTaf6Variant) {
                    bp.End = null;
                }

                billingPeriods.Add(bp);
            } while (nextCaptureTimeStamp < endOfTaf6Variant);

            return billingPeriods;
        }

        /// <summary>
        ///     In Anhängigkeit von TafID und aktuellen Daten oder nicht aktuellen Daten muss,
        ///     die zu verwendende Datenbank bestimmt werden.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="currentData"></param>
        /// <param name="databases"></param>
        private static List<cDatabaseInfo> GetDatabasesForReadout(
            AdapterContext ctx, bool currentData, List<cDatabaseInfo> databases)
        {
            // A TafId not covered by either switch yields an empty list. Find returns null for a
            // database type the gateway does not report, so entries can be null.
            var resultList = new List<cDatabaseInfo>();
            if (currentData)
            {
                switch (ctx.Contract.TafId)
                {
                    case TafId.Import_dependent:
                    case TafId.Export_and_Import_independent:
                        // For current values, these TAFs read from the origin database only.
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.origin));
                        break;
                    case TafId.Import_independent:
                        // For current values, Import_independent reads from the calculated
                        // database. DoLoadData adds it again only when this Find left no
                        // calculated entry in the list.
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.calculated));
                        break;
                    case TafId.DailyValue:
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.daily));
                        break;
                }
            }
            else
            {
                switch (ctx.Contract.TafId)
                {
                    case TafId.Import_dependent:
                    case TafId.Import_independent:
                        // For historical data, these TAFs read both the origin and the derived
                        // database, which become separate keys in the aggregate.
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.origin));
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.derived));

                        break;
                    case TafId.DailyValue:
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.daily));
                        break;
                    case TafId.Export_and_Import_independent:
                        resultList.Add(databases.Find(x => x.databaseType == eDatabaseType.origin));
                        break;
                }
            }

            return resultList;
        }


        /// <summary>
        /// Has two modes. With a time range, it cuts the range into day slices and sends one
        /// readings request per slice. Without a range, it sends a single last-reading request for
        /// all channels of the database. Results are merged into meterReadingTotalList by
        /// DoReadOut, and the first failing slice stops the loop.
        /// </summary>
        private async Task<AdapterError> ReadMeterReadingsByDBType(ContractInfo contract,
            Dictionary<string, MeterReadingExtension> meterReadingTotalList, DateTime? fromTimeReadings,
            DateTime? toTimeReadings, bool transparencyBit, cDatabaseInfo database,
            CancellationToken ct, eDatabaseType dbType, sProgressInfo progressInfo)
        {
            AdapterError adapterError = null;

            progressInfo.progressInfo.Message = "Lese Messwerte...";
            progressInfo.Invoke();

            if (toTimeReadings != null && fromTimeReadings != null)
            {
                if (contract.TafId == TafId.DailyValue)
                {
                    // For DailyValue the range is widened by one minute on each side, so a range
                    // from 00:00 to 00:00 the next day becomes 23:59 the day before to 00:01.
                    toTimeReadings = toTimeReadings.Value.AddMinutes(1);
                    fromTimeReadings = fromTimeReadings.Value.AddMinutes(-1);
                    if (toTimeReadings == fromTimeReadings)
                    {
                        toTimeReadings = toTimeReadings.Value.AddSeconds(1);
                    }
                }

                if (dbType == eDatabaseType.origin)
                {
                    // target wird ausgenommen
                    fromTimeReadings = fromTimeReadings.Value.AddSeconds(-1);
                }

                // This exception is not caught here and reaches DoLoadData's catch for meter
                // readings.
                if (toTimeReadings < fromTimeReadings)
                    throw new ArgumentOutOfRangeException(
                        $"Auslesezeitraum nicht valide: Von {fromTimeReadings} bis {toTimeReadings}");

                int steps = MAX_REQUEST_DURATION_METERING;
                if (transparencyBit || contract.TafId == TafId.Import_independent)
                {
                    steps = MAX_REQUEST_DURATION_METERING_TRANSPARENCY;
                }
                // The dictionary keeps its slices in the order they were inserted, which is
                // ascending start time, and each request follows that order.
                Dictionary<DateTime, DateTime> dictionary = CalculateDaysSteps(fromTimeReadings.Value, toTimeReadings.Value, steps);

                _logger.Debug($"No. of Readouts: {dictionary.Count}");

                // When start is not before end, CalculateDaysSteps returns no slices, no request
                // is sent, and progress simply jumps to rangeTo below.
                decimal difference = 10;
                if (dictionary.Count > 0)
                {
                    difference = Convert.ToDecimal(progressInfo.Difference) / dictionary.Count;
                }
                decimal valueProgress = progressInfo.rangeFrom;

                foreach (var dateTimePair in dictionary)
                {
                    // rangeTo is moved to the end of the current slice, so Invoke clamps progress
                    // within that slice.
                    progressInfo.rangeTo = Convert.ToInt32(valueProgress + difference);
                    cReadingsRequest request = new cReadingsRequest();
                    request.usagePointId = contract.TafName;
                    request.database = dbType;
                    // Slice bounds are local or unspecified DateTime values and are converted to
                    // UTC for the request.
                    request.fromTime = dateTimePair.Key.ToUniversalTime();
                    request.toTime = dateTimePair.Value.ToUniversalTime();
                    request.lastReading = false;

                    adapterError = await this.DoReadOut(request, contract, database, meterReadingTotalList, ct).ConfigureAwait(false);
                    if (adapterError != null)
                    {
                        break;
                    }

                    valueProgress += difference;
                    progressInfo.rangeFrom = Convert.ToInt32(valueProgress);
                    progressInfo.progressInfo.Progress = progressInfo.rangeFrom;
                    progressInfo.Invoke();
                }
            }
            else
            {
                // The current-data path asks for the last reading of every channel listed for this
                // database, with no time bounds.
                cReadingsRequest request = new cReadingsRequest();
                request.usagePointId = contract.TafName;
                request.database = dbType;
                request.channels = database.channels;
                request.lastReading = true;

                adapterError = await this.DoReadOut(request, contract, database, meterReadingTotalList, ct).ConfigureAwait(false);
            }

            // Finishes at the last slice's end, or at the original rangeTo when there were no
            // slices.
            progressInfo.progressInfo.Progress = progressInfo.rangeTo;
            progressInfo.Invoke();

            return adapterError;
        }

        /// <summary>
        /// Posts one readings request and, if the HTTP status is a success, merges every non-empty
        /// channel into meterReadingTotalList under the key OBIS plus database type. Repeated
        /// slices therefore extend the same MeterReading. It returns the error part of PostAsync's
        /// result.
        /// </summary>
        private async Task<AdapterError> DoReadOut(cReadingsRequest request, ContractInfo contract, cDatabaseInfo database,
            Dictionary<string, MeterReadingExtension> meterReadingTotalList, CancellationToken ct)
        {

            string jsonRequest = request.GetJsonRequest();

            var sc = new StringContent(jsonRequest, Encoding.Default, _contentType);
            sc.Headers.ContentType = new MediaTypeHeaderValue(_contentType);
            _logger.Debug("Request: " + jsonRequest);
            var res = await this.PostAsync(string.Format(_pocTemplate, this.baseUri, this.userId), sc, ct).ConfigureAwait(false);

            if (res.Item2.IsSuccessStatusCode)
            {
                var content = res.Item2.Content.ReadAsStringAsync().Result;
                var readoutresult = cReadingsResponse.CreateInstance(content);
                foreach (var channel in readoutresult.readings.channels)
                {
                        // Channels with no readings add nothing and create no MeterReading.
                        if (channel.readings.Count > 0)
                        {
                            MeterReadingExtension meterReading;
                            // The key joins the channel OBIS with the database type name, so the
                            // same OBIS from origin and derived stays apart.
                            string key = channel.obis + database.databaseType.ToString();
                            if (meterReadingTotalList.ContainsKey(key)) // Entsteht bei mehreren Abrufen, wegen Slicings
                            {
                                meterReading = meterReadingTotalList[key];
                            }
                            else
                            {
                                meterReading = new MeterReadingExtension();
                                // The meter is always the contract's first meter. A contract
                                // without meters throws here.
                                meterReading.Meter = new MeterType() {meterId = contract.Meters[0]};
                                meterReading.meterReadingId = contract.MeteringPointId;
                                meterReading.ReadingType = new ReadingTypeExtension();
                                meterReading.ReadingType.powerOfTenMultiplier = POWER_OR_TEN_MULTIPLIER;

                                // The channel is matched to the database info by OBIS, ignoring
                                // case. A channel that has no match is skipped through the
                                // continue below and never gets an entry.
                                var channelInfo = database.channels.Find(x => string.Compare(x.obis, channel.obis, ignoreCase: true) == 0);
                                if (channelInfo != null)
                                {
                                    if (!string.IsNullOrEmpty(channelInfo.unit))
                                    {
                                        // The unit string is parsed as an int and mapped by
                                        // GetUOM. An empty unit falls back to Wh.
                                        meterReading.ReadingType.uom = GetUOM(int.Parse(channelInfo.unit));
                                    }
                                    else
                                    {
                                        meterReading.ReadingType.uom = ((int)uom.Wh).ToString();
                                    }

                                    // A scaler that is not a number throws, which ends the
                                    // readings phase through DoLoadData's catch.
                                    meterReading.ReadingType.scaler = short.Parse(channelInfo.scaler);

                                    var flagSeparator = channel.obis.IndexOf('.');
                                    if (database.databaseType == eDatabaseType.origin)
                                    {
                                        // For origin, the name is the OBIS followed by "." plus
                                        // the meter id plus ".sm".
                                        meterReading.ReadingType.qualifiedLogicalName = channel.obis + "." + meterReading.Meter.meterId + ".sm";
                                    }
                                    else
                                    {
                                        // The suffix is the part of TafName after its first '.',
                                        // so "x.y" gives "y". A TafName without a '.' gives
                                        // IndexOf -1 + 1 = 0, which is the whole name.
                                        var privSuffix = contract.TafName.Substring(contract.TafName.IndexOf('.') + 1);
                                        var qualifiedLogicalName = channel.obis;
                                        // The suffix is added only when the OBIS has no '.' after
                                        // its first character, so "abc" becomes "abc.y" while
                                        // "abc.f" stays as it is.
                                        if (flagSeparator <= 0)
                                        {
                                            qualifiedLogicalName = qualifiedLogicalName + "." + privSuffix;
                                        }

                                        meterReading.ReadingType.qualifiedLogicalName = qualifiedLogicalName;
                                    }

                                    meterReading.ReadingType.obisCode = channel.obis;
                                    // Everything from the first '.' onward is cut off, so "abc.f"
                                    // becomes "abc".
                                    if (flagSeparator > 0)
                                    {
                                        // OBIS nur ohne Feld F
                                        meterReading.ReadingType.obisCode = meterReading.ReadingType.obisCode
                                            .Remove(flagSeparator);
                                    }

                                    // aus DIN SPEC 91378:2019-2 Kapitel 5.9.3: defaultmäßig 900. Für Gas 3600 vorsehen.
                                    meterReading.ReadingType.measurementPeriod = MEASUREMENT_PERIOD_DEFAULT;
                                    if (GetServiceCategoryType(channel.obis) == eServiceCategoryKind.gas)
                                    {
                                        meterReading.ReadingType.measurementPeriod = MEASUREMENT_PERIOD_GAS;
                                    }

                                    meterReading.IntervalBlock = new List<IntervalBlockExtension>();

                                    // A new MeterReading enters the aggregate only here, after its
                                    // reading type has been fully set.
                                    meterReadingTotalList.Add(key, meterReading);
                                }
                                else
                                {
                                    // Wenn DBReadingInfo = null
                                    continue;
                                }
                            }

                            IntervalBlockExtension intervalBlock;
                            DateTime startInterval;

                            // muss der IntervalBlock neu angelegt werden?
                            if (meterReading.IntervalBlock.Count == 0)
                            {
                                intervalBlock = new IntervalBlockExtension();
                                startInterval = channel.readings[0].captureTime.GetValueOrDefault();
                                meterReading.IntervalBlock.Add(intervalBlock);
                            }
                            else
                            {
                                intervalBlock = meterReading.IntervalBlock[0];
                                startInterval = intervalBlock.interval.start;
                            }

                            // berechne die Dauer
                            var diff = channel.readings[channel.readings.Count - 1].captureTime.GetValueOrDefault() - startInterval;
                            // übernimm die Werte in den IntervallBlock
                            intervalBlock.interval = new DateTimeInterval()
                            {
                                start = startInterval,
                                duration = Convert.ToUInt32(diff.TotalSeconds)
                            };

                            foreach (var item in channel.readings)
                            {

                                IntervalReadingExtension intervalReading = new IntervalReadingExtension();
                                intervalReading.value = item.value;
                                // targetTime and captureTime are read with .Value, which throws
                                // InvalidOperationException when they are null.
                                intervalReading.targetTime = item.targetTime.Value;
                                // Each reading covers one measurement period starting at its
                                // capture time, 900 s by default or 3600 s for gas.
                                intervalReading.timePeriod1 = new DateTimeInterval()
                                {
                                    start = item.captureTime.Value,
                                    duration = meterReading.ReadingType.measurementPeriod
                                };
                                if (!string.IsNullOrEmpty(item.signature)) // optional
                                {
                                    intervalReading.signature = item.signature;
                                }

                                // statusWord separieren                         
                                try
                                {
                                    var arrStatus = cStatusWordCombined.Parse(item.cosemStatus); // wenn kein Strich trennzeichen ballert es.
                                    if (!arrStatus.statusWordSMGW.transparencybit)
                                    {
                                        // The raw COSEM status becomes the FNN status only when
                                        // the gateway part's transparency bit is clear. The PTB
                                        // status is set whenever parsing succeeds.
                                        intervalReading.statusFNN = item.cosemStatus;
                                    }

                                    intervalReading.statusPTB = arrStatus.GetPtbStatusWord();
                                }
                                catch (Exception)
                                {
                                    // will schon ein valider FNN-Wert anliegt
                                    intervalReading.statusFNN = item.cosemStatus;
                                }
                                intervalBlock.IntervalReading.Add(intervalReading);
                            }


                        }
                }
            }

            // When the status code is not a success, nothing is merged, and the result depends
            // only on the error that PostAsync returned.
            return res.Item1;
        }

        /// <summary>
        /// Cuts startTime to endTime into slices keyed by their start. Each slice spans spanDays
        /// from the actual start time, not from midnight, and the last one ends at endTime plus one
        /// second. A start that is not before the end gives an empty dictionary.
        /// </summary>
        private Dictionary<DateTime, DateTime> CalculateDaysSteps(DateTime startTime, DateTime endTime, int spanDays)
        {
            //beinhaltet alle Zeitungen für readouts

            //bsp wie im adaptersimluation
            //9:00 Uhr am 01.01.2019 und 15:00 Uhr am 20.01.2019 vorgenommen wird. Das ReadOut-Intervall beträgt 7 Tage, es wird nach einem Lastgang von einem ausgelesenen SMGW gefragt.

            //« Was wird ausgelesen?

            //08.01.2019	00:00:00 - 14.01.2019	23:59:59	Kommando 1: Lastgang

            //15.01.2019	00:00:00 - 20.01.2019	23:59:59	Kommando 2: Lastgang

            //Der Zeitpunkt der Anfrage fällt also nicht in das Anfrageintervall

            Dictionary<DateTime, DateTime> result = new Dictionary<DateTime, DateTime>();

            while (startTime < endTime)
            {
                // Example with spanDays 1, from day 1 at 09:00 to day 3 at 12:00: slices day 1
                // 09:00 to day 2 09:00, then day 2 09:00 to day 3 09:00, then day 3 09:00 to
                // 12:00:01.
                var newendTime = startTime.Add(new TimeSpan(spanDays, 0, 0, 0));

                // When the end falls exactly on a slice boundary, this test is false, the full
                // slice is added, and the loop then ends without the extra second.
                if (endTime < newendTime)
                {
                    result.Add(startTime, endTime.Add(new TimeSpan(0, 0, 1))); // Endzeitpunkt wird ancheinend nicht ausgelesen, deswegen 1s addieren
                    break;
                }
                else
                {
                    //ExclusiveInterval --> Startpunkt inklusive, Endpunkt exklusiv
                    result.Add(startTime, newendTime);
                }

                startTime = startTime.Add(new TimeSpan(spanDays, 0, 0, 0));
            }

            return result;

        }

        /// <summary>
        /// Fetches the gateway log for the time range, first by time and then page by page by
        /// index, until a page is shorter than MAX_LOGENTRIES_PER_READOUT, the last entry reaches
        /// toTimeLog, or cancellation is requested. Entries after toTimeLog are trimmed, and the
        /// rest are converted into LogEntry objects on the usage point.
        /// </summary>
        private async Task<AdapterError> ReadLogEntries(
            DateTime fromTimeLog, DateTime toTimeLog,
            UsagePointExtension usagepoint,
            CancellationToken ct, sProgressInfo progressInfo)
        {
            AdapterError adapterError = null;

            try
            {
                if (toTimeLog < fromTimeLog)
                    throw new ArgumentOutOfRangeException(
                        $"Auslesezeitraum nicht valide: Von {fromTimeLog} bis {toTimeLog}");

                // Zwischenspeicher für die aggregierten LogEntries
                var logEntryTotalList = new List<cLogEntry>();

                progressInfo.progressInfo.Progress = progressInfo.rangeFrom;
                progressInfo.progressInfo.Message = "Lese Logeinträge...";
                progressInfo.Invoke();

                cLogRequest requestLog = new cLogRequest();
                requestLog.fromTime = fromTimeLog.ToUniversalTime();
                requestLog.toTime = toTimeLog.ToUniversalTime();
                // Each page advances progress by a tenth of the range. With 11 to 50 that is 39 /
                // 10 = 3, and Invoke caps the value at 50 after many pages.
                var iProgress = (progressInfo.rangeTo - progressInfo.rangeFrom) / 10;

                bool lastLogEntryReached = false;
                do
                {
                    var res = await this.ReadLogentries(requestLog, ct).ConfigureAwait(false);
                    var response = res.Item2;
                    // The error from PostAsync is kept and returned at the end unless an exception
                    // replaces it.
                    adapterError = res.Item1;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("Readout failed " + response.StatusCode);
                    }

                    var content = response.Content.ReadAsStringAsync().Result;
                    var readoutresult = cLogResponse.CreateInstance(content);
                    _logger.Debug($"Readout {readoutresult.logbook.entries.Count} Entries.");
                    // A short page means the gateway has no more entries.
                    if (readoutresult.logbook.entries.Count < MAX_LOGENTRIES_PER_READOUT)
                    {
                        lastLogEntryReached = true;
                    }
                    else
                    {
                        // Letzten LogEinrag auslesen und Prüfen ob toTimeLog erreicht ist 
                        _logger.Debug(
                            "Timestamp Logentry: " + readoutresult.logbook.entries[readoutresult.logbook.entries.Count - 1].time +
                            "; toTime: " + toTimeLog);

                        // Daraufhin lastLogEntryReached bestimmen
                        if (readoutresult.logbook.entries[readoutresult.logbook.entries.Count - 1].time.CompareTo(toTimeLog) >=
                            0)
                        {
                            lastLogEntryReached = true;
                        }
                    }

                    // wenn lastLogEntryReached = false, dann ab dem folgenden Index weiterlesen
                    if (!lastLogEntryReached)
                    {
                        // The next page starts right after the last index read. The time filter is
                        // dropped in favour of fromindex and count.
                        var lastIndex = readoutresult.logbook.entries[readoutresult.logbook.entries.Count - 1].index + 1;
                        _logger.Debug($"Index of Last Logentry: {lastIndex}");

                        requestLog.fromTime = null;
                        requestLog.toTime = null;
                        requestLog.fromindex = lastIndex;
                        requestLog.count = MAX_LOGENTRIES_PER_READOUT; // nimmt immer 1500 Einträge
                    }

                    // Einträge anhängen zu anderen Einträgen
                    logEntryTotalList.AddRange(readoutresult.logbook.entries);

                    progressInfo.progressInfo.Progress += iProgress;
                    progressInfo.Invoke();
                }
                while (!lastLogEntryReached && !ct.IsCancellationRequested);

                // Assumes the entries are in ascending time order and cuts off everything from the
                // first entry later than toTimeLog. FindIndex returns -1 when there is none, and
                // then nothing is removed.
                int delIndex = logEntryTotalList.FindIndex(x => x.time.CompareTo(toTimeLog) > 0);
                if (delIndex > 0)
                {
                    int delCount = logEntryTotalList.Count - delIndex;
                    logEntryTotalList.RemoveRange(delIndex, delCount);
                }

                // Any log entries the usage point already had are replaced by this list.
                usagepoint.LogEntry = new List<LogEntry>();

                // Konvertieren
                foreach (var entry in logEntryTotalList)
                {
                    // iLog
                    var iLog = new LogEntry();
                    iLog.LogEvent = new List<LogEvent>();
                    var iLogEvent = new LogEvent();
                    iLogEvent.Level = ConvertToLogLevel(entry.level);
                    iLogEvent.text = entry.message;
                    // outcome is converted to a byte, so a value above 255 throws an
                    // OverflowException, which the catch reports as a log error.
                    iLogEvent.outcome = Convert.ToByte(entry.outcome);
                    iLogEvent.timestamp = entry.time;
                    iLogEvent.subjectIdentity = entry.subjectIdentity;
                    iLogEvent.userIdentity = entry.userIdentity;

                    // iLog.EVIS
                    iLogEvent.type = new Evis()
                    {
                        vendorId = entry.vendorId,
                        eventId = Convert.ToUInt32(entry.eventId),
                        eventSubId = Convert.ToUInt32(entry.eventSubId)
                    };

                    iLog.LogEvent.Add(iLogEvent);
                    // The gateway log index becomes the record number.
                    iLog.recordNumber = Convert.ToUInt32(entry.index);

                    usagepoint.LogEntry.Add(iLog);
                }

                logEntryTotalList = null;
            }
            catch (Exception ex)
            {
                // Even on failure the method reports its phase as finished, at rangeTo, before
                // returning the error.
                adapterError = new AdapterError(ErrorType.Other, $"Abruf der SMGW-Logeinträge fehlgeschlagen. {ex.Message}");
                _logger.ErrorException("Abruf der SMGW-Logeinträge fehlgeschlagen. ", ex);
            }

            progressInfo.progressInfo.Message = "Logeinträge ausgelesen.";
            progressInfo.progressInfo.Progress = progressInfo.rangeTo;
            progressInfo.Invoke();

            return adapterError;
        }

        /// <summary>
        /// Builds the JSON body for a log request and returns PostAsync's pair of error and
        /// response unchanged. ReadLogEntries checks both parts.
        /// </summary>
        private async Task<(AdapterError, HttpResponseMessage)> ReadLogentries(cLogRequest requestLog, CancellationToken ct)
        {
            string jsonRequest = requestLog.GetJsonRequest();

            var sc = new StringContent(jsonRequest, Encoding.Default, _contentType);
            sc.Headers.ContentType = new MediaTypeHeaderValue(_contentType);

            _logger.Debug("Request: " + jsonRequest);

            return await this.PostAsync(string.Format(_pocTemplate, this.baseUri, this.userId), sc, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps numeric log levels: 0 to 2 become FATAL, 3 ERROR, 4 WARNING, 5 to 7 INFO, and every
        /// other value, 255 included, becomes EXTENSION.
        /// </summary>
        private LogEvent.eLevel ConvertToLogLevel(int loglevel)
        {
            switch (loglevel)
            {
                case 0:
                case 1:
                case 2:
                    return LogEvent.eLevel.FATAL;
                case 3:
                    return LogEvent.eLevel.ERROR;
                case 4:
                    return LogEvent.eLevel.WARNING;
                case 5:
                case 6:
                case 7:
                    return LogEvent.eLevel.INFO;
                default:
                case 255:
                    return LogEvent.eLevel.EXTENSION;
            }
        }
    }
}
