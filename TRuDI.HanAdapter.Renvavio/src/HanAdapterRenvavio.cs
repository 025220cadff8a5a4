/*
 * Implements the gateway adapter interface by handing each step to the static Service class.
 * Connect, by user/password or by PKCS#12 data, sets the endpoint on Service and logs in. The
 * later calls for contracts, contract data and current register values pass no endpoint, so they
 * rely on that earlier setup. Failures in the login and data calls are caught and returned as an
 * InternalAdapterError with a null result. Progress is reported through the callback in German
 * text, and dates are sent to Service as Unix millisecond strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.Renvavio.Components;
using TRuDI.HanAdapter.Renvavio.Logging;

namespace TRuDI.HanAdapter.Renvavio
{
	public class HanAdapterRenvavio : IHanAdapter
	{
		private readonly ILog logger = LogProvider.For<HanAdapterRenvavio>();

		public async Task<(ConnectResult, AdapterError)> Connect(string deviceId, IPEndPoint endpoint, string user,
			string password, Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct,
			Action<ProgressInfo> progressCallback)
		{
			X509Certificate2 certificate = null;
			AdapterError error = null;

			logger.Info("Connecting to {0} using user/password authentication", endpoint);


			// The endpoint goes to Service before the login, and every later Service call in this
			// class is made without an endpoint argument.
			Service.InitEndPoint(endpoint);
			progressCallback.Invoke(new ProgressInfo("Anmeldung am Gateway..."));

			try
			{
				certificate = Service.Connect(user, password);
				progressCallback.Invoke(new ProgressInfo(100, "Anmeldung am Gateway erfolgreich."));
			}
			catch (Exception e)
			{
				progressCallback.Invoke(new ProgressInfo(100, "Fehler bei der Anmeldung am Gateway."));
				error = new AdapterError(ErrorType.InternalAdapterError, e.Message);
				return (null, error);
			}


			// The firmware lookup sits outside the try block, so an exception here reaches the
			// caller instead of becoming an AdapterError.
			var supportedFirmwareVersions = await Service.ProcessFirmwareVersions(ct);

			return (new ConnectResult(certificate, supportedFirmwareVersions), error);
		}

		public async Task<(ConnectResult, AdapterError)> Connect(string deviceId, IPEndPoint endpoint, byte[] pkcs12Data,
			string password, Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct,
			Action<ProgressInfo> progressCallback)
		{
			X509Certificate2 certificate = null;
			AdapterError error = null;

			logger.Info("Connecting to {0} using a client certificate", endpoint);

			Service.InitEndPoint(endpoint);

			progressCallback.Invoke(new ProgressInfo("Anmeldung am Gateway..."));

			try
			{
				certificate = Service.Connect(pkcs12Data, password);
				progressCallback.Invoke(new ProgressInfo(100, "Anmeldung am Gateway erfolgreich."));
			}
			catch (Exception e)
			{
				progressCallback.Invoke(new ProgressInfo(100, "Fehler bei der Anmeldung am Gateway."));
				error = new AdapterError(ErrorType.InternalAdapterError, e.Message);
				return (null, error);
			}

			progressCallback.Invoke(new ProgressInfo(100, "Anmeldung am Gateway erfolgreich."));


			var supportedFirmwareVersions = await Service.ProcessFirmwareVersions(ct);

			return (new ConnectResult(certificate, supportedFirmwareVersions), error);
		}

		public async Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(CancellationToken ct,
			Action<ProgressInfo> progressCallback)
		{
			IReadOnlyList<ContractInfo> contracts = null;
			AdapterError error = null;

			progressCallback.Invoke(new ProgressInfo("Verträge werden abgerufen..."));

			try
			{
				contracts = await Service.ProcessContractInfos(ct);
			}
			catch (Exception e)
			{
				error = new AdapterError(ErrorType.InternalAdapterError, e.Message);
			}

			// An empty list is treated like a failure. If the call threw, that error is kept; if
			// it returned zero contracts without throwing, the generic "No Data found" error is
			// returned instead.
			if (contracts == null || contracts.Count == 0)
				return (null,
					error ?? new AdapterError(ErrorType.InternalAdapterError, "No Data found for the available contracts."));

			progressCallback.Invoke(new ProgressInfo(100, "Alle Verträge geladen."));

			return (contracts, error);
		}

		public async Task<(XDocument, AdapterError)> LoadData(AdapterContext ctx, CancellationToken ct,
			Action<ProgressInfo> progressCallback)
		{
			XDocument document = null;
			AdapterError error = null;

			try
			{
				// Start and End become Unix millisecond strings, and only the contract's first
				// meter is queried. An empty Meters list throws here and is reported through the
				// catch below.
				document = await Service.ProcessContractData(progressCallback, ct, ctx.WithLogdata,
					new UnixTime(ctx.Start).TotalMillisecondsString(), new UnixTime(ctx.End).TotalMillisecondsString(),
					getTafId(ctx.Contract.TafId), ctx.Contract.TafName, ctx.Contract.Meters[0],
					createBilling(ctx.BillingPeriod));
			}
			catch (Exception e)
			{
				error = new AdapterError(ErrorType.InternalAdapterError, e.Message);
			}

			return (document, error);
		}

		/// <summary>
		/// Newtonsoft serializes these public fields under their lowercase names, giving JSON such
		/// as {"start":"…","end":"…"}.
		/// </summary>
		public class Period
		{
			public string start;

			public string end;
		}

		/// <summary>
		/// Returns null when there is no billing period. An open period whose End is null still
		/// serializes with "end":null, because nulls are included by default.
		/// </summary>
		private String createBilling(BillingPeriod billingPeriod)
		{
			if (billingPeriod == null)
				return null;

			Period period = new Period
			{
				start = new UnixTime(billingPeriod.Begin).TotalMillisecondsString(),
				end = billingPeriod.End == null
					? null
					: new UnixTime(billingPeriod.End.Value).TotalMillisecondsString()
			};

			return JsonConvert.SerializeObject(period);
		}

		private String getTafId(TafId tafId)
		{
			// The TafId is sent as its numeric enum value. An enum member with value 1, for
			// example, becomes "1".
			return ((int) tafId).ToString();
		}

		public Task<(XDocument, AdapterError)> LoadSupplierData(CancellationToken ct,
			Action<ProgressInfo> progressCallback)
		{
			// Supplier data is not provided, so the caller gets neither a document nor an error.
			return Task.FromResult<(XDocument, AdapterError)>((null, null));
		}

		public async Task<(XDocument, AdapterError)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct,
			Action<ProgressInfo> progressCallback)
		{
			XDocument document = null;
			AdapterError error = null;
			progressCallback.Invoke(new ProgressInfo("Letzten Messdaten werden abgerufen..."));

			try
			{
				// The current values are fetched from the start of the last billing period in the
				// list. With no billing periods the document stays null, yet success is still
				// reported and no error is returned.
				if (contract.BillingPeriods != null && contract.BillingPeriods.Count > 0)
				{
					document = await Service.ProcessContractCurrent(ct, getTafId(contract.TafId), contract.TafName,
						contract.Meters[0], new UnixTime(contract.BillingPeriods.Last().Begin).TotalMillisecondsString());
				}

				progressCallback.Invoke(new ProgressInfo(100, "Messdaten erfolgreich geladen"));
			}
			catch (Exception e)
			{
				error = new AdapterError(ErrorType.InternalAdapterError, e.Message);
			}

			return (document, error);
		}

		/// <summary>
		/// Nothing is released here, and the endpoint held by Service is left unchanged.
		/// </summary>
		public Task Disconnect()
		{
			return Task.CompletedTask;
		}
		
		public Type SmgwImageViewComponent => typeof(GatewayImageRenvavioView);
		/// <summary>
		/// Null means there is no manufacturer parameters view for this adapter.
		/// </summary>
		public Type ManufacturerParametersViewComponent => null;

	}
}
