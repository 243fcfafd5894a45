/*
 * Holds the settings for a pre-adjustment run: which bench slots carry meters and temperature
 * meters, the culture, path count, calibration defaults, temperature limits and the parameters of
 * the amplitude and offset tests. A caller builds it through the constructor or DefaultSettings
 * and passes only the values that differ from the defaults. Every property except Culture has an
 * internal setter, so code outside this assembly can read values but not change them. ToString
 * flattens the whole set into one string by reflection.
 */
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Logic.ProductionOrderCore.OrderData;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CordonelPreadjustmentUi
{
    public class PreAdjustmentSettingsContainer
    {
        /////////////////////// General Cal Stuff ///////////////

        public List<int> TempMeters = new List<int>() {1, 10};
        /// <summary>
        /// Both list initializers are replaced in the constructor, either by a copy of the caller's
        /// array or by a fresh list with these same slot numbers. They are fields rather than
        /// properties, so neither list appears in ToString.
        /// </summary>
        public List<int> Meters = new List<int>(){2, 3, 4, 5, 6, 7, 8, 9};

        private string CultureStr;
        /// <summary>
        /// Only the culture name is kept. Each get calls CultureInfo.CreateSpecificCulture and
        /// returns a new instance, so a neutral name such as "de" reads back as de-DE.
        /// </summary>
        public CultureInfo Culture
        {
            get => CultureInfo.CreateSpecificCulture(this.CultureStr);
            set => this.CultureStr = value.Name;
        }

        public int NumberOfPaths { get; internal set; }

        public bool TempOnly { get; internal set; } = false;

        public bool TempMan { get; internal set; } = false;

        /// <summary>
        /// These three flags use get/set method pairs instead of properties, which is why ToString
        /// appends them by hand. The constructor does not set them, so they start false.
        /// </summary>
        private bool tempUseManualInput;
        public bool GetTempUseManualInput()
        {
            return tempUseManualInput;
        }
        public void SetTempUseManualInput(bool value)
        {
            this.tempUseManualInput = value;
        }
        private bool tempUsePtOverSps;
        public bool GetTempUsePtOverSps()
        {
            return tempUsePtOverSps;
        }
        public void SetTempUsePtOverSps(bool value)
        {
            this.tempUsePtOverSps = value;
        }

        private bool tempUseTempFlansh;
        public bool GetTempUseTempFlansh()
        {
            return tempUseTempFlansh;
        }
        public void SetTempUseTempFlansh(bool value)
        {
            this.tempUseTempFlansh = value;
        }

        /// <summary>
        /// The calibration factors, zero offsets, LedMode, TempOnly, TempMan, doOffsetTest and
        /// doAmplTest are not constructor parameters. Every instance starts with these initializer
        /// values, and only code in this assembly can change them.
        /// </summary>
        public int CalFactor1 { get; internal set; } = 15625;
        public int CalFactor2 { get; internal set; } = 15625;
        public int CalFactor3 { get; internal set; } = 15625;
        public int ZeroOffset1 { get; internal set; } = 0;
        public int ZeroOffset2 { get; internal set; } = 0;
        public int ZeroOffset3 { get; internal set; } = 0;
        public int Samplerate { get; internal set; } = 10;
        public MeterSize MeterSize { get; internal set; } = MeterSize.DN32;
        public LedMode LedMode { get; internal set; } = LedMode.OnAboveMinAmpl;

        public bool Production = true;

        /////////////////////// Temperaturzal Stuff ///////////////

        public double UpperTempLimit { get; internal set; } = 35.0;
        public double LowerTempLimit { get; internal set; } = 15.0;
        public double TempDeviationLimit { get; internal set; } = 1.0;



        /////////////////////// AmpTest Stuff ///////////////

        public int AmpTestTofRecordingTime { get; internal set; } = 6;
        public double AmpTestTriggerValue { get; internal set; } = 0.50d;
        public bool AmpTestGenerateLogfiles { get; internal set; } = true;
        public bool AmpTestGenerateMeanValuesFile { get; internal set; } = true;

        public int AmpTestFirstHitLevelPropMin { get; internal set; } = 12;
        public int AmpTestFirstHitLevelPropMax { get; internal set; } = 32;
        public int AmpTestAmpTestDistance { get; internal set; } = 7;
        public int AmpTestPercentageStart { get; internal set; } = 5;
        public int AmpTestPercentageStop { get; internal set; } = 35;
        public int AmpTestActivityCheckInverval { get; internal set; } = 6;

        /// <summary>
        /// Same as calling the constructor with only the path count. For example,
        /// DefaultSettings(2) gives two paths, culture de-DE, meters 2 to 9, temperature meters 1
        /// and 10, and the amp and offset test defaults.
        /// </summary>
        public static PreAdjustmentSettingsContainer DefaultSettings(int numberOfPaths=3)
        {
            return new PreAdjustmentSettingsContainer(numberOfPaths: numberOfPaths);
        }

        /////////////////////// Offset Test Stuff ///////////////

        public bool OffsetTestGenerateLogfiles { get; internal set; } = true;

        public int OffsetTestUpperVoltageLimitMV { get; internal set; } = 650;
        public int OffsetTestLowerVoltageLimitMV { get; internal set; } = 200;
        public int OffsetTestOffsetLimitPS { get; internal set; } = 300;
        public int OffsetTestSettlingTime { get; internal set; } = 60;
        public int OffsetTestNumberOfLines { get; internal set; } = 9000;
        public int OffsetTestActivityCheckInverval { get; internal set; } = 2;
        public int OffsetTestBadDataLimit { get; internal set; } = 3;

        public bool doOffsetTest { get; internal set; } = true;

        public bool doAmplTest { get; internal set; } = true;

        /// <summary>
        /// Each parameter's default equals the matching initializer above, so a caller can override
        /// one value by naming it, such as ampTestTriggerValue: 0.75. Values are copied as given,
        /// with no range checks.
        /// </summary>
        public PreAdjustmentSettingsContainer(
        int numberOfPaths = 3,
            int[] meters = null,
            string cultureStr = "de-DE",
            int[] tempMeters = null,
        MeterSize meterSize = MeterSize.DN32,

        double upperTempLimit = 35.0,
        double lowerTempLimit = 15.0,
        double tempDeviationLimit = 1.0,

        int ampTestTofRecordingTime = 6,
        double ampTestTriggerValue = 0.50,
        bool ampTestGenerateLogfiles = true,
        bool ampTestGenerateMeanValuesFile = true,
        int ampTestFirstHitLevelPropMin = 12,
        int ampTestFirstHitLevelPropMax = 32,
        int ampTestAmpTestDistance = 7,
        int ampTestPercentageStart = 5,
        int ampTestPercentageStop = 35,
        int ampTestActivityCheckInverval = 6,

        bool offsetTestGenerateLogfiles = true,
        int offsetTestUpperVoltageLimitMV = 650,
        int offsetTestLowerVoltageLimitMV = 200,
        int offsetTestOffsetLimitPS = 300,
        int offsetTestSettlingTime = 60,
        int offsetTestZeroflowOffsetTestNumberOfLines = 9000,
        int offsetTestActivityCheckInverval = 2,
        int offsetTestBadDataLimit = 3,
        int samplerate = 10
            )
        {
            //Prüfstandsettings
            NumberOfPaths = numberOfPaths;
            CultureStr = cultureStr;
            MeterSize = meterSize;

            // A null array selects the default slots. A given array is copied with ToList, so
            // later changes to the caller's array do not reach this object. An empty array gives
            // an empty list, not the defaults.
            if (meters != null)
            {
                this.Meters = meters.ToList();
            }
            else
            {
                this.Meters = new List<int>() { 2, 3, 4, 5, 6, 7, 8, 9 };
            }

            if (tempMeters != null)
            {
                this.TempMeters = tempMeters.ToList();
            }
            else
            {
                this.TempMeters = new List<int>() { 1, 10 };
            }

            UpperTempLimit = upperTempLimit;
            LowerTempLimit = lowerTempLimit;
            TempDeviationLimit = tempDeviationLimit;

            AmpTestTofRecordingTime = ampTestTofRecordingTime;
            AmpTestTriggerValue = ampTestTriggerValue;
            AmpTestGenerateLogfiles = ampTestGenerateLogfiles;
            AmpTestGenerateMeanValuesFile = ampTestGenerateMeanValuesFile;
            AmpTestFirstHitLevelPropMin = ampTestFirstHitLevelPropMin;
            AmpTestFirstHitLevelPropMax = ampTestFirstHitLevelPropMax;
            AmpTestAmpTestDistance = ampTestAmpTestDistance;
            AmpTestPercentageStart = ampTestPercentageStart;
            AmpTestPercentageStop = ampTestPercentageStop;
            AmpTestActivityCheckInverval = ampTestActivityCheckInverval;

            OffsetTestGenerateLogfiles = offsetTestGenerateLogfiles;
            OffsetTestUpperVoltageLimitMV = offsetTestUpperVoltageLimitMV;
            OffsetTestLowerVoltageLimitMV = offsetTestLowerVoltageLimitMV;
            OffsetTestOffsetLimitPS = offsetTestOffsetLimitPS;
            OffsetTestSettlingTime = offsetTestSettlingTime;
            // The parameter named offsetTestZeroflowOffsetTestNumberOfLines feeds
            // OffsetTestNumberOfLines.
            OffsetTestNumberOfLines = offsetTestZeroflowOffsetTestNumberOfLines;
            OffsetTestActivityCheckInverval = offsetTestActivityCheckInverval;
            OffsetTestBadDataLimit = offsetTestBadDataLimit;
            Samplerate = samplerate;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // Takes public properties whose getter has no parameters, which keeps indexers out.
            // GetProperties guarantees no order, so the order of entries can vary.
            var props = this.GetType().GetProperties().Where(p => p.GetGetMethod().GetParameters().Any() == false);
            foreach (var prop in props)
            {
                // Each entry is Name=Value and follows the previous one with no separator, so two
                // entries read like NumberOfPaths=3TempOnly=False.
                builder.Append(prop.Name + "=" + prop.GetValue(this, null).ToString());
            }
            // The three temperature flags are methods, so reflection misses them. They are
            // appended last under their method names.
            builder.Append("GetTempUsePtOverSps()=" + GetTempUsePtOverSps().ToString());
            builder.Append("GetTempUseTempFlansh()=" + GetTempUseTempFlansh().ToString());
            builder.Append("GetTempUseManualInput()=" + GetTempUseManualInput().ToString());

            return builder.ToString();
        }
    }
}
