namespace TRuDI.HanAdapter.EvteLix
{
  /// <summary>
  /// Contains the options for the gateway model image.
  /// </summary>
  public class GatewayImageEvteLixViewModel
  {
    /// <summary>
    /// Gets or sets the gateway Device-ID.
    /// </summary>
    /// <value>
    /// The device identifier.
    /// </value>
    public string DeviceId { get; set; }
  }
}
