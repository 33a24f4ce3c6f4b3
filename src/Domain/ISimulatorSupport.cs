namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Offered by a link whose instrument is simulated, so its data can be driven.
    /// </summary>
    public interface ISimulatorSupport
    {
        ISimulatorController GetSimulatorController();
    }
}
