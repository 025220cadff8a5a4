/*
 * Renders the gateway image view for a device, passing deviceId through as the view's model.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TRuDI.HanAdapter.PrireVik.Components
{
    public class GatewayImagePrireVikView : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string deviceId)
        {
            return await Task.Run(() => View("/Components/GatewayImagePrireVik/Default.cshtml", deviceId));
        }
    }
}
