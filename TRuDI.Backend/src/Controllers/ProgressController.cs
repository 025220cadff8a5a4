using Microsoft.AspNetCore.Mvc;

namespace TRuDI.Backend.Controllers
{
    /// <summary>The running readout's progress, then its error or document.</summary>
    public class ProgressController : Controller
    {
        public IActionResult Index() => View();
    }
}
