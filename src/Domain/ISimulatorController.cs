using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    public interface ISimulatorController
    {
        /// <summary>
        /// The values answered to measurements in turn; null means random data.
        /// </summary>
        void SetMeasurementResults(IEnumerable<double> values);

        /// <summary>
        /// Status code of the next answer.
        /// </summary>
        void SetNextCommandStatus(int statusCode);
    }
}
