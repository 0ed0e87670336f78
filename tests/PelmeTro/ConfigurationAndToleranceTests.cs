/*
 * Checks the user-configuration profile and the tolerance estimate. A profile built for one model
 * is turned into bytes and parsed back. It keeps its name only when parsed as that same model, and
 * equality compares its settings but not its name. The tolerance tests reuse the log tests'
 * specifications. They read the accuracy tables at the measurement, extend the first segment past
 * the table's end, add drift with age, and expect null once the temperature accuracy list no
 * longer matches its points.
 */
using PelmeTro.APITypes;
using PelmeTro.Enums;
using PelmeTro.Resources;
using PelmeTro.Types;

namespace Tests.PelmeTro
{
	public class ConfigurationAndToleranceTests
	{
		[Theory]
		[InlineData(FCOEServerConfigs.nLIVEONLY)]
		[InlineData(FCOEServerConfigs.nLIMITEDACCESS)]
		[InlineData(FCOEServerConfigs.nPROTECTED)]
		[InlineData(FCOEServerConfigs.nFULLACCESS)]
		[InlineData(FCOEServerConfigs.nFACTORY)]
		public void ProfilesSurviveTheirBytesAndAreRecognisedForTheBTHT2(FCOEServerConfigs eConfig)
		{
			FCOCUserConfiguration oProfile = new(eConfig, FCOETHEyeTypeModel.FCOC193BTHT2);
			FCOCUserConfiguration oDecoded = new(oProfile.AsByteArray, FCOETHEyeTypeModel.FCOC193BTHT2);
			Assert.Equal(eConfig, oDecoded.ConfigName);
			Assert.True(oDecoded.Equals(oProfile));
			// Decoded as the other model, the same bytes match no named profile, so recognition
			// depends on the model and not on the bytes alone.
			Assert.Equal(FCOEServerConfigs.nUNKNOWN, new FCOCUserConfiguration(oProfile.AsByteArray, FCOETHEyeTypeModel.FCOC193STHT1).ConfigName);
		}

		[Fact]
		public void UnacceptedModelsThrowAndEqualityIgnoresTheName()
		{
			Assert.Throws<Exception>(() => new FCOCUserConfiguration(new byte[8], (FCOETHEyeTypeModel)0x0001_0001));

			FCOCUserConfiguration oProfile = new(FCOEServerConfigs.nFULLACCESS, FCOETHEyeTypeModel.FCOC193BTHT2);
			FCOCUserConfiguration oCopy = (FCOCUserConfiguration)oProfile.Clone();
			oCopy.ConfigName = FCOEServerConfigs.nUNKNOWN;
			Assert.True(oCopy.Equals(oProfile));
			oCopy.IsAdminAccess = true;
			Assert.False(oCopy.Equals(oProfile));
			// The clone keeps its own state: admin access set on it does not reach the original.
			Assert.False(oProfile.IsAdminAccess);
		}

		[Fact]
		public void TolerancesFollowTheAccuracyTablesAndTheDrift()
		{
			FCOCDeviceSpecifications oSpecs = LogDecodingTests.Specifications();
			FCOCTHEyeTolerances oInside = FCOCUtils.EstimateTolerances(20, 50, oSpecs, DateTime.UtcNow)!;
			Assert.Equal(-0.2f, oInside.TemperatureIncertitude, 3);
			Assert.Equal(0.2f, oInside.TemperatureTolerance, 3);
			Assert.Equal(-1.5f, oInside.HumidityIncertitude, 3);
			Assert.Equal(1.5f, oInside.HumidityTolerance, 3);
			Assert.True(oInside.DewPointUpperBound < 0 && oInside.DewPointLowerBound > 0);

			// Outside the table the first segment is extrapolated; a year and a half of drift widens the bounds.
			TimeSpan oYear = DateTime.UtcNow.AddYears(1) - DateTime.UtcNow;
			FCOCTHEyeTolerances oOutside = FCOCUtils.EstimateTolerances(-10, 50, oSpecs, DateTime.UtcNow - oYear * 1.5)!;
			// At -10 °C the 0–20 segment falls from 0.4 to 0.2, which gives 0.5, and 1.5 years at
			// 0.1 a year add 0.15, for 0.65. Humidity at 50% reads 1.5 and adds 1.5 × 0.5, giving
			// 2.25.
			Assert.Equal(-0.65f, oOutside.TemperatureIncertitude, 3);
			Assert.Equal(0.65f, oOutside.TemperatureTolerance, 3);
			Assert.Equal(2.25f, oOutside.HumidityTolerance, 3);

			oSpecs.sensor_parameters.temperature_accuracy.typical.accuracy = [0.4f];
			Assert.Null(FCOCUtils.EstimateTolerances(20, 50, oSpecs, DateTime.UtcNow));
		}
	}
}
