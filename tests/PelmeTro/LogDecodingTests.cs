/*
 * Builds flash log pages by hand and checks how the log reader turns them into timed points. Page
 * lays a header over a 0xFF-filled page; the header holds an absolute reading, a time ID and a
 * start date. The readings after it are made from Absolute and the one-byte constants. Extract
 * flattens the pages and hands them to the reader with a 60 s period, the limits above and fresh
 * specifications. The tests trace values, times, limit flags, restarts and re-timing, then the
 * sampling of a decoded bundle.
 */
using PelmeTro.APITypes;
using PelmeTro.Devices.Logs;
using PelmeTro.Enums;
using PelmeTro.Enums.Logs;
using PelmeTro.Types;

namespace Tests.PelmeTro
{
	public class LogDecodingTests
	{
		/// <summary>
		/// 128 bytes per page leave 76 after the 52-byte header; the CopyTo in Page throws if the
		/// readings do not fit.
		/// </summary>
		private const uint PAGESIZE = 128;
		private const uint START = 1_700_000_000;
		private static readonly DateTime ms_oStart = DateTimeOffset.FromUnixTimeSeconds(START).UtcDateTime;
		private static readonly FCOCTHEyeVersions ms_oVersions = new(0x0102, (uint)FCOETHEyeTypeModel.FCOC193BTHT2);
		private static readonly Dictionary<FCOELogTypes, FCOCTHEyeLimits> ms_oLimits = new()
		{
			{ FCOELogTypes.Temperature, new FCOCTHEyeLimits { LimitUp = 40, LimitDown = 0 } },
			{ FCOELogTypes.Humidity, new FCOCTHEyeLimits { LimitUp = 90, LimitDown = 10 } },
		};

		/// <summary>
		/// Temperature = -40 + raw * 0.1, humidity = raw * 0.05.
		/// </summary>
		internal static FCOCDeviceSpecifications Specifications() => new()
		{
			sensor_parameters = new FCOCSensorParameters
			{
				measure_conversion = new FCOCMeasureConversion
				{
					temperature = new FCOCConversion { factor_degree1 = 0.1, offset = -40 },
					humidity = new FCOCConversion { factor_degree1 = 0.05, offset = 0 },
				},
				temperature_accuracy = new FCOCTemperatureAccuracy { typical = new() { temperature = [0, 20, 40], accuracy = [0.4f, 0.2f, 0.4f] } },
				humidity_accuracy = new FCOCHumidityAccuracy { typical = new() { humidity = [0, 50, 100], accuracy = [2, 1.5f, 3] } },
				temperature_drift = 0.1f,
				humidity_drift = 0.5f,
			},
		};

		/// <summary>
		/// One flash page: a header (absolute reading and time base, 52 bytes with its hash) then the
		/// readings, padded with 0xFF.
		/// </summary>
		internal static byte[] Page(FCOETHEyeHeaderCodes eReason, int nTemperatureRaw, int nHumidityRaw, uint unStartDate, uint unTimeId, params byte[] aucReadings)
		{
			byte[] aucPage = Enumerable.Repeat((byte)0xFF, (int)PAGESIZE).ToArray();
			byte[] aucHeader = new byte[52];
			aucHeader[0] = 0xD0;
			aucHeader[1] = 50;
			aucHeader[2] = (byte)eReason;
			// Both raw values take 11 bits across bytes 3 to 5. Temperature's low 8 bits fill byte
			// 3 and its top 3 the bottom of byte 4; humidity's low 5 bits fill the top of byte 4
			// and its next 6 byte 5. For 600 and 1000 this gives 0x58, then 2 | 8 << 3 = 66, then
			// 31.
			aucHeader[3] = (byte)nTemperatureRaw;
			aucHeader[4] = (byte)(((nTemperatureRaw >> 8) & 7) | ((nHumidityRaw & 31) << 3));
			aucHeader[5] = (byte)((nHumidityRaw >> 5) & 63);
			BitConverter.GetBytes(unTimeId).CopyTo(aucHeader, 6);
			BitConverter.GetBytes((ushort)60).CopyTo(aucHeader, 10);
			BitConverter.GetBytes(unStartDate).CopyTo(aucHeader, 14);
			aucHeader.CopyTo(aucPage, 0);
			aucReadings.CopyTo(aucPage, aucHeader.Length);
			return aucPage;
		}

		/// <summary>
		/// Three-byte absolute reading.
		/// </summary>
		internal static byte[] Absolute(int nTemperatureRaw, int nHumidityRaw) =>
			[(byte)(0x40 | (nTemperatureRaw & 63)), (byte)(((nTemperatureRaw >> 6) & 31) | ((nHumidityRaw & 7) << 5)), (byte)(nHumidityRaw >> 3)];

		// One-byte relative readings: temperature +1 and humidity -1, or no change.
		private const byte PLUS1MINUS1 = 0b0000_1111;
		private const byte NOCHANGE = 0;

		/// <summary>
		/// Pages are flattened in order into one list that the reader splits back at PAGESIZE; the
		/// 60 passed here comes back as the bundle's LogPeriod.
		/// </summary>
		internal static Task<FCOCTHEyeLogBundle> Extract(FCOCTHEyeTHLogReader oReader, DateTime oEndDate, params byte[][] aaucPages) =>
			oReader.ExtractLog(ms_oVersions, aaucPages.SelectMany(a => a).ToList(), 60, ms_oLimits, Specifications(), PAGESIZE, oEndDate);

		/// <summary>
		/// Rounding to two places lets float results such as 49.95 compare exactly.
		/// </summary>
		private static float[] Values(FCOCTHEyeLogBundle oLog, FCOELogTypes eType) => oLog[eType].LogData.Select(p => (float)Math.Round(p.Value, 2)).ToArray();

		private static TimeSpan[] Times(FCOCTHEyeLogBundle oLog) => oLog.PointsDateTime.Select(p => p.PointDateTime - ms_oStart).ToArray();

		[Fact]
		public async Task PagesDecodeIntoPointsWithTimesAndLimitFlags()
		{
			FCOCTHEyeTHLogReader oReader = new();
			List<float> afProgress = [];
			oReader.LogProgressUpdated += (_, f) => afProgress.Add(f);
			FCOCTHEyeLogBundle oLog = await Extract(oReader, ms_oStart.AddSeconds(240),
				Page(FCOETHEyeHeaderCodes.nNextPage, 600, 1000, START, 0, [PLUS1MINUS1, .. Absolute(900, 1200)]),
				Page(FCOETHEyeHeaderCodes.nNextPage, 650, 1000, START, 180, NOCHANGE));

			// On the first page the header gives 20 °C/50% at 0 s and the +1/−1 byte gives
			// 20.1/49.95. The absolute 900/1200, packed as 0x44, 14, 150, gives 50/60. The second
			// page's header, time ID 180, gives 25/50, and NOCHANGE repeats it at 240. Only the 50
			// °C point is above the LimitUp of 40.
			Assert.Equal([20f, 20.1f, 50f, 25f, 25f], Values(oLog, FCOELogTypes.Temperature));
			Assert.Equal([50f, 49.95f, 60f, 50f, 50f], Values(oLog, FCOELogTypes.Humidity));
			Assert.Equal([false, false, true, false, false], oLog[FCOELogTypes.Temperature].LogData.Select(p => p.IsOutOfLimits));
			Assert.Equal([0, 60, 120, 180, 240], Times(oLog).Select(t => t.TotalSeconds));
			Assert.Equal(FCOETHEyeTypeModel.FCOC193BTHT2, oLog.TypeModel);
			Assert.Equal(0x0102u, oLog.Versions);
			Assert.Equal(60u, oLog.LogPeriod);
			Assert.Equal(1f, afProgress[^1]);
		}

		[Fact]
		public async Task RestartsAreAnchoredToTheEndDateAndDriftingLogsReTimed()
		{
			DateTime oEnd = ms_oStart.AddDays(1);
			// The device restarted with its clock at 1000 s: the point before the restart header is
			// replaced by it, and the segment after the restart ends on the end date.
			FCOCTHEyeLogBundle oLog = await Extract(new FCOCTHEyeTHLogReader(), oEnd,
				Page(FCOETHEyeHeaderCodes.nNextPage, 600, 1000, START, 0, PLUS1MINUS1, NOCHANGE),
				Page(FCOETHEyeHeaderCodes.nStartFromReset, 700, 1000, 1000, 0, NOCHANGE));
			// Three points on the first page, one of them replaced by the restart header, plus two
			// after it make four.
			Assert.Equal(4, oLog.PointsDateTime.Count);
			Assert.True(oLog.PointsDateTime[2].IsFirstAfterRestart);
			Assert.True(oLog.PointsDateTime[3].IsTimeIDImprecise);
			Assert.Equal([ms_oStart, ms_oStart.AddSeconds(60), oEnd.AddSeconds(-60), oEnd], oLog.PointsDateTime.Select(p => p.PointDateTime));
			Assert.Equal([20f, 20.1f, 30f, 30f], Values(oLog, FCOELogTypes.Temperature));

			// A gap of 420 s between pages makes the span disagree with the point count.
			oLog = await Extract(new FCOCTHEyeTHLogReader(), ms_oStart.AddSeconds(660),
				Page(FCOETHEyeHeaderCodes.nNextPage, 600, 1000, START, 0, PLUS1MINUS1),
				Page(FCOETHEyeHeaderCodes.nNextPage, 600, 1000, START, 600, NOCHANGE));
			// The second page's points come back at 120 and 180 rather than near its time ID of
			// 600: the log is laid out evenly at 60 s from the start.
			Assert.Equal([0, 60, 120, 180], Times(oLog).Select(t => t.TotalSeconds));

			FCOCDeviceSpecifications oSpecs = Specifications();
			oSpecs.sensor_parameters.measure_conversion.humidity.offset = null;
			// A missing humidity offset is refused with ArgumentNullException even though there
			// are no pages to decode.
			await Assert.ThrowsAsync<ArgumentNullException>(() => new FCOCTHEyeTHLogReader().ExtractLog(ms_oVersions, [], 60, ms_oLimits, oSpecs, PAGESIZE, oEnd));
		}

		[Fact]
		public async Task SampledRangesKeepEveryTypeAlignedAndTheLastPoint()
		{
			// Even indices add 0.1 °C, so after the 20.0 header point the temperature climbs 20.1,
			// 20.1, 20.2 and so on to 20.5 at the eleventh point.
			byte[] aucReadings = Enumerable.Range(0, 10).Select(i => i % 2 == 0 ? PLUS1MINUS1 : NOCHANGE).ToArray();
			FCOCTHEyeLogBundle oLog = await Extract(new FCOCTHEyeTHLogReader(), ms_oStart.AddSeconds(600),
				Page(FCOETHEyeHeaderCodes.nNextPage, 600, 1000, START, 0, aucReadings));
			Assert.Equal(11, oLog.PointsDateTime.Count);

			FCOCTHEyeLogBundle oSampled = FCOCTHEyeLogBundle.GetSampledRange(oLog, 0, 10, 3);
			// Step 3 from 0 to 10 takes indices 0, 3, 6 and 9 and then adds the last index, 10,
			// which is why the final gap is 60 s and not 180. The period becomes 3 × 60.
			Assert.Equal([0, 180, 360, 540, 600], Times(oSampled).Select(t => t.TotalSeconds));
			Assert.Equal([20f, 20.2f, 20.3f, 20.5f, 20.5f], Values(oSampled, FCOELogTypes.Temperature));
			Assert.Equal(5, oSampled[FCOELogTypes.Humidity].LogData.Count);
			Assert.Equal(180u, oSampled.LogPeriod);

			// The minimum of the sampled range, or of the full range when asked.
			FCOCTHEyeLogBundle oLater = FCOCTHEyeLogBundle.GetSampledRange(oLog, 2, 10, 4);
			// Step 4 from index 2 takes indices 2, 6 and 10: 20.1, 20.3 and 20.5.
			Assert.Equal(20.1f, oLater[FCOELogTypes.Temperature].MinValue, 2);
			Assert.Equal(20f, FCOCTHEyeLogBundle.GetSampledRange(oLog, 2, 10, 4, true)[FCOELogTypes.Temperature].MinValue, 2);
			Assert.Equal(20.5f, oLater[FCOELogTypes.Temperature].MaxValue, 2);

			// A negative start, an end of 0 with a start of 0, an end of 12 past the last index
			// 10, and a zero step are all refused.
			Assert.Throws<ArgumentOutOfRangeException>(() => FCOCTHEyeLogBundle.GetSampledRange(oLog, -1, 10, 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => FCOCTHEyeLogBundle.GetSampledRange(oLog, 0, 0, 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => FCOCTHEyeLogBundle.GetSampledRange(oLog, 0, 12, 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => FCOCTHEyeLogBundle.GetSampledRange(oLog, 0, 10, 0));
		}
	}
}
