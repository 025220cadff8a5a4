/*
 * Renders the gateway image view for one device, passing the given device id in a new view model
 * to a fixed Razor path.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using TRuDI.HanAdapter.EvteLix.JsonAdapter;
using TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests;

namespace TRuDI.HanAdapter.EvteLix.Components
{
	public class GatewayImageEvteLixView : ViewComponent
	{
		public async Task<IViewComponentResult> InvokeAsync(string deviceId)
		{
			return await Task.Run(() => View("/Components/GatewayImageEvteLix/Default.cshtml", new GatewayImageEvteLixViewModel() { DeviceId = deviceId }));
		}
	}
}
