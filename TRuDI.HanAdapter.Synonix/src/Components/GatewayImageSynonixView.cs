/*
 * Renders the gateway image view from a fixed Razor path, with the device identifier as its model.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TRuDI.HanAdapter.Synonix.Components
{
    public class GatewayImageSynonixView : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string deviceId)
        {
            return await Task.Run(() => View("/Components/GatewayImageSynonix/Default.cshtml", deviceId));
        }
    }
}
