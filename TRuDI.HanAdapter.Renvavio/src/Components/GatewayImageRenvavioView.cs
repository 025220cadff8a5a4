/*
 * Renders the gateway image view for a device, passing deviceId through as the view's model.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TRuDI.HanAdapter.Renvavio.Components
{
    public class GatewayImageRenvavioView : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync(string deviceId)
        {
            return await Task.Run(() => View("/Components/GatewayImageRenvavio/Default.cshtml", deviceId));
        }
    }
}
