/*
 * Read-only holder of six floats computed elsewhere: temperature and humidity incertitude and
 * tolerance, then the dew point bounds. Callers must keep the constructor's parameter order,
 * because all six are floats and a swapped pair would still compile.
 */
namespace PelmeTro.Types
{
    /// <summary>
    /// Estimated tolerances of a reading: temperature and humidity bounds, then the dew point bounds.
    /// </summary>
    public class FCOCTHEyeTolerances
    {
        /// <summary>
        /// The upper dew point bound comes before the lower one, unlike the lower-then-upper order
        /// one might expect.
        /// </summary>
        public FCOCTHEyeTolerances(float fTemperatureIncertitude, float fTemperatureTolerance, float fHumidityIncertitude,
                                   float fHumidityTolerance, float fDewPointUpperBound, float fDewPointLowerBound)
        {
            TemperatureIncertitude = fTemperatureIncertitude;
            TemperatureTolerance = fTemperatureTolerance;
            HumidityIncertitude = fHumidityIncertitude;
            HumidityTolerance = fHumidityTolerance;
            DewPointUpperBound = fDewPointUpperBound;
            DewPointLowerBound = fDewPointLowerBound;
        }

        public float TemperatureIncertitude { get; }
        public float TemperatureTolerance { get; }
        public float HumidityIncertitude { get; }
        public float HumidityTolerance { get; }
        public float DewPointUpperBound { get; }
        public float DewPointLowerBound { get; }
    }
}
