/*
 * Renders this component's default view without a model; the view result is built inside Task.Run
 * and then awaited.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace TRuDI.HanAdapter.EvteLix.Components
{
    /// <summary>
    /// View Component used for Manufacturer parameters.
    /// </summary>
    public class ManufacturerParametersEvteLixView : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync()
        {
            return await Task.Run(() => View());
        }
    }
}
