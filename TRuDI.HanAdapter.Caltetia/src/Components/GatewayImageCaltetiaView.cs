/*
 * Renders the gateway image view component by passing the device id as the model to the Razor view
 * at a fixed path.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TRuDI.HanAdapter.Caltetia.Components
{
    public class GatewayImageCaltetiaView : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string deviceId)
        {
            return await Task.Run(() => View("/Components/GatewayImageCaltetia/Default.cshtml", deviceId));
        }
    }
}
