/*
 * Classes shaped like the discovery API's device specification data: how raw temperature and
 * humidity readings are converted, typical accuracy tables, and drift values. The property names
 * mirror the API's lowercase field names.
 */
namespace PelmeTro.APITypes
{
    /// <summary>
    /// Specifications of one device model, from the discovery API.
    /// </summary>
    public class FCOCDeviceSpecifications
    {
        /// <summary>
        /// Reference properties without initializers stay null until they are set.
        /// </summary>
        public FCOCSensorParameters sensor_parameters { get; set; }
    }

    public class FCOCSensorParameters
    {
        public FCOCMeasureConversion measure_conversion { get; set; }
        public FCOCTemperatureAccuracy temperature_accuracy { get; set; }
        public FCOCHumidityAccuracy humidity_accuracy { get; set; }
        public float temperature_drift { get; set; }
        public float humidity_drift { get; set; }
    }

    public class FCOCMeasureConversion
    {
        public FCOCConversion temperature { get; set; }
        public FCOCConversion humidity { get; set; }
    }

    /// <summary>
    /// Raw reading to measure: offset + raw * factor_degree1.
    /// </summary>
    public class FCOCConversion
    {
        /// <summary>
        /// Both terms are nullable, so a conversion can come with either one missing.
        /// </summary>
        public double? factor_degree1 { get; set; }
        public double? offset { get; set; }
    }

    public class FCOCTemperatureAccuracy
    {
        /// <summary>
        /// Holds the typical accuracy as a table of a temperature array and an accuracy array.
        /// </summary>
        public FCOCTemperatureAccuracyTable typical { get; set; }
    }

    public class FCOCTemperatureAccuracyTable
    {
        public float[] temperature { get; set; }
        public float[] accuracy { get; set; }
    }

    public class FCOCHumidityAccuracy
    {
        public FCOCHumidityAccuracyTable typical { get; set; }
    }

    public class FCOCHumidityAccuracyTable
    {
        public float[] humidity { get; set; }
        public float[] accuracy { get; set; }
    }
}
