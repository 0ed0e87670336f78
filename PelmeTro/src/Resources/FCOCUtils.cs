using System;
using PelmeTro.APITypes;
using PelmeTro.Devices;
using PelmeTro.Enums;
using PelmeTro.Types;

namespace PelmeTro.Resources
{
    /// <summary>
    /// Class containing THEye library utils
    /// </summary>
    public static class FCOCUtils
    {
        /// <summary>
        /// Estimate THEye temperature and humidity tolerance given measurments, specifications and calibration date
        /// Note : all measurements are assumed to be in humidity and temperature
        /// </summary>
        /// <param name="fTemperature"> THEye temperature in °C </param>
        /// <param name="fHumidity"> THEye humidity in % </param>
        /// <param name="oSpecs"> THEye specifications from factory API </param>
        /// <param name="oCalibrationDate"> THEye last calibration date </param>
        /// <returns> THEye estimated tolderances </returns>
        public static FCOCTHEyeTolerances EstimateTolerances(float fTemperature, float fHumidity, FCOCDeviceSpecifications oSpecs, DateTime oCalibrationDate)
        {
            //Check arguments validity
            ArgumentNullException.ThrowIfNull(oSpecs, "FCOCUtils - EstimateTolerances: Device specifications cannot be null to estimate tolerances.");
            // Both checks run before the try block, so any exception they raise reaches the caller
            // instead of the null return below.
            ArgumentNullException.ThrowIfNull(nameof(oCalibrationDate), "FCOCUtils - EstimateTolerances: Device calibration date cannot be null to estimate tolerances.");

            // Any failure inside, such as a table shorter than two points, is logged and turns
            // into a null result. Callers must handle null.
            try
            {
                //////////////////////////////////////////////////
                // Compute temperature and humidity tolerances  //
                //////////////////////////////////////////////////
                //Initiate variables
                float fTable;
                float fTemperatureTolerance;
                float fTemperatureIncertitude;

                //Compute the age of the calibration in utc dhms
                TimeSpan oAge = DateTime.UtcNow - oCalibrationDate;

                //Compute a year span
                TimeSpan oYearSpan = DateTime.UtcNow.AddYears(1) - DateTime.UtcNow;

                //Find closest temperature
                int closestTemperature = 0;
                // Finds the table segment [x[i], x[i+1]) holding the temperature. Values outside
                // the table keep segment 0, so the line through the first two points is
                // extrapolated. The axis must be ascending.
                for (int i = 0; i < oSpecs.sensor_parameters.temperature_accuracy.typical.temperature.Length - 1; i++)
                {
                    float x1 = oSpecs.sensor_parameters.temperature_accuracy.typical.temperature[i];
                    float x2 = oSpecs.sensor_parameters.temperature_accuracy.typical.temperature[i + 1];

                    if (fTemperature >= x1 && fTemperature < x2)
                    {
                        closestTemperature = i;
                        break;
                    }
                }
                //Compute temperature tolerance
                fTable = (oSpecs.sensor_parameters.temperature_accuracy.typical.accuracy[closestTemperature + 1] - oSpecs.sensor_parameters.temperature_accuracy.typical.accuracy[closestTemperature]) / (oSpecs.sensor_parameters.temperature_accuracy.typical.temperature[closestTemperature + 1] - oSpecs.sensor_parameters.temperature_accuracy.typical.temperature[closestTemperature]) * (fTemperature - oSpecs.sensor_parameters.temperature_accuracy.typical.temperature[closestTemperature + 1]) + oSpecs.sensor_parameters.temperature_accuracy.typical.accuracy[closestTemperature + 1];
                // The tolerance band is symmetric before drift: minus and plus the table value.
                fTemperatureIncertitude = -fTable;
                fTemperatureTolerance = fTable;

                //Update temperature tolerances with drift
                fTemperatureIncertitude -= (float)oAge.Ticks / oYearSpan.Ticks * oSpecs.sensor_parameters.temperature_drift;
                fTemperatureTolerance += (float)oAge.Ticks / oYearSpan.Ticks * oSpecs.sensor_parameters.temperature_drift;

                //Find closest humidity
                int closestHumidity = 0;
                // Same segment search on the humidity axis, with the same fallback to segment 0
                // when out of range.
                for (int i = 0; i < oSpecs.sensor_parameters.humidity_accuracy.typical.humidity.Length - 1; i++)
                {
                    float x1 = oSpecs.sensor_parameters.humidity_accuracy.typical.humidity[i];
                    float x2 = oSpecs.sensor_parameters.humidity_accuracy.typical.humidity[i + 1];

                    if (fHumidity >= x1 && fHumidity < x2)
                    {
                        closestHumidity = i;
                        break;
                    }
                }
                //Compute humidity tolerance
                fTable = (oSpecs.sensor_parameters.humidity_accuracy.typical.accuracy[closestHumidity + 1] - oSpecs.sensor_parameters.humidity_accuracy.typical.accuracy[closestHumidity]) / (oSpecs.sensor_parameters.humidity_accuracy.typical.humidity[closestHumidity + 1] - oSpecs.sensor_parameters.humidity_accuracy.typical.humidity[closestHumidity]) * (fHumidity - oSpecs.sensor_parameters.humidity_accuracy.typical.humidity[closestHumidity + 1]) + oSpecs.sensor_parameters.humidity_accuracy.typical.accuracy[closestHumidity + 1];
                float fHumidityIncertitude = -fTable;
                float fHumidityTolerance = fTable;

                //Update humidity tolerances with drift
                fHumidityIncertitude -= (float)oAge.Ticks / oYearSpan.Ticks * oSpecs.sensor_parameters.humidity_drift;
                fHumidityTolerance += (float)oAge.Ticks / oYearSpan.Ticks * oSpecs.sensor_parameters.humidity_drift;

                //Prepare constants to compute tolerance
                float a = 17.62f;
                float b = 243.12f;

                //Compute temperature tolerance
                float fFirstDecomposition = (a * (fTemperature + fTemperatureTolerance) / (b + fTemperature + fTemperatureTolerance));
                fFirstDecomposition -= (a * fTemperature / (b + fTemperature));
                //Compute humidity tolerance
                float fSecondDecomposition = (float)(Math.Log(fHumidity / 100f + fHumidityTolerance / 100f));
                fSecondDecomposition -= (float)Math.Log(fHumidity / 100f);

                //Compute temperature incertitude
                float fThirdDecomposition = (a * (fTemperature + fTemperatureIncertitude) / (b + fTemperature + fTemperatureIncertitude));
                fThirdDecomposition -= (a * fTemperature / (b + fTemperature));
                //Compute humidity incertitude
                float fFourthDecomposition = 0;
                // Guards against taking the log of zero or a negative value. When the lower
                // humidity bound reaches 0 or below, the whole humidity term is left at 0.
                if (fHumidity / 100f + fHumidityIncertitude / 100f > 0)
                {
                    fFourthDecomposition = (float)Math.Log(fHumidity / 100f + fHumidityIncertitude / 100f);
                    fFourthDecomposition -= (float)Math.Log(fHumidity / 100f);
                }
                //Else humidity is 0 (Log(0) will raise NaN, so pass...)

                //Compute tolerances
                float fupTD = (b * (fFourthDecomposition + fThirdDecomposition) / (a - fFourthDecomposition - fThirdDecomposition));
                float fdownTD = (b * (fSecondDecomposition + fFirstDecomposition) / (a - fSecondDecomposition - fFirstDecomposition));

                // Order matches the constructor parameters: temperature bounds, humidity bounds,
                // then the two dew-point bounds.
                return new(fTemperatureIncertitude, //dT Tolerance [Slight Superiority of Temperature, Maximum Possible Divergence]
                           fTemperatureTolerance, //dt Tolerance [Slight Inferiority of Temperature, Minimum Possible Divergence]
                           fHumidityIncertitude, //dH Tolerance [Slight Superiority of Humidity, Maximum Possible Divergence]
                           fHumidityTolerance, //dh Tolerance [Slight Inferiority of Humidity, Minimum Possible Divergence]
                           fupTD, //Tolerance on the dew point [Upper Bound]
                           fdownTD //Tolerance on the dew point [Lower Bound]
                );
            }
            catch (Exception oEx)
            {
                //Raise an error feedback
                Console.Error.WriteLine(nameof(FCOCUtils) + " - " + nameof(EstimateTolerances) + " exception: " + oEx.Message);
            }

            return null;
        }
    }
}
