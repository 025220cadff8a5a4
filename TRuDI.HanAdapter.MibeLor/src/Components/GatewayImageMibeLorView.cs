/*
 * Renders the gateway image view for a device, with deviceId as the view's model.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TRuDI.HanAdapter.MibeLor.Components
{
    public class GatewayImageMibeLorView : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string deviceId)
        {
            return await Task.Run(() => View("/Components/GatewayImageMibeLor/Default.cshtml", deviceId));
        }
    }
}
