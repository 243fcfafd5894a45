/*
 * Holds the parameter set for a pre-adjustment run: the path count, which slots hold meters and
 * which hold temperature meters, temperature limits, and tuning values for the amplitude and
 * zero-flow offset tests. The constructor copies each argument into a property with an internal
 * setter, so code outside the assembly can read these values but not change them after
 * construction. ToString uses reflection over the public properties to render the set as
 * name=value text.
 */
using Logic.ProductionToProductMapper.Cordonel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mapper = Logic.ProductionToProductMapper;
using GpConst = Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;

namespace CordonelPreadjustmentUi
{
    public class PreAdjustmentSettingsContainer
    {
        string CultureStr;

        /// <summary>
        /// Only the culture name is stored, and the getter rebuilds a CultureInfo from it on every
        /// read, so each get returns a new object rather than the instance that was set.
        /// </summary>
        public System.Globalization.CultureInfo Culture { get { return System.Globalization.CultureInfo.CreateSpecificCulture(CultureStr); } set { CultureStr = value.Name; } }

        
        public int NumberOfPaths { get; internal set; }
        /// <summary>
        /// CalFactor, ZeroOffset, LedMode and the four test flags below are not constructor
        /// parameters, so they always start from these initializer values.
        /// </summary>
        public int CalFactor1 { get; internal set; } = 15625;
        public int CalFactor2 { get; internal set; } = 15625;
        public int CalFactor3 { get; internal set; } = 15625;
        public int ZeroOffset1 { get; internal set; } = 0;
        public int ZeroOffset2 { get; internal set; } = 0;
        public int ZeroOffset3 { get; internal set; } = 0;
        /// <summary>
        /// The constructor overwrites this with its samplerate argument, which defaults to 16, so
        /// the initializer value of 10 never survives construction.
        /// </summary>
        public int Samplerate { get; internal set; } = 10;
        public MeterSize MeterSize { get; internal set; } = MeterSize.DN20_QN2_5;
        public GpConst.LedMode LedMode { get; internal set; } = GpConst.LedMode.Both;
        /// <summary>
        /// TempMeters and Meters are public fields, not properties, so ToString leaves them out and
        /// callers can replace or edit the lists directly.
        /// </summary>
        public List<int> TempMeters = new List<int> { 1, 10 };
        public List<int> Meters = new List<int> { 2, 3, 4, 5, 6, 7, 8, 9 };
        public bool doOffsetTest { get; internal set; } = true;
        public bool doAmplTest { get; internal set; } = true;
        public bool TempOnly { get; internal set; } = false;
        public bool TempMan { get; internal set; } = false;
        public double UpperTempLimit { get; internal set; } = 35.0;
        public double LowerTempLimit { get; internal set; } = 15.0;
        public double TempDeviationLimit { get; internal set; } = 1.0;
        /// <summary>
        /// The constructor also overwrites this value; its default for ampTestTofRecordingTime is
        /// 2, not 6.
        /// </summary>
        public int AmpTestTofRecordingTime { get; internal set; } = 6;
        public double AmpTestTriggerValue { get; internal set; } = 0.5;
        public bool AmpTestGenerateLogfiles { get; internal set; } = true;
        public bool AmpTestGenerateMeanValuesFile { get; internal set; } = true;
        public int AmpTestFirstHitLevelPropMin { get; internal set; } = 12;
        public int AmpTestFirstHitLevelPropMax { get; internal set; } = 32;
        public int AmpTestAmpTestDistance { get; internal set; } = 7;
        public int AmpTestPercentageStart { get; internal set; } = 5;
        public int AmpTestPercentageStop { get; internal set; } = 35;
        public int AmpTestActivityCheckInverval { get; internal set; } = 6;
        public bool OffsetTestGenerateLogfiles { get; internal set; } = true;
        public int OffsetTestUpperVoltageLimitMV { get; internal set; } = 650;
        public int OffsetTestLowerVoltageLimitMV { get; internal set; } = 200;
        public int OffsetTestOffsetLimitPS { get; internal set; } = 300;
        public int OffsetTestSettlingTime { get; internal set; } = 60;
        public int OffsetTestNumberOfLines { get; internal set; } = 9000;
        public int OffsetTestActivityCheckInverval { get; internal set; } = 2;
        public int OffsetTestBadDataLimit { get; internal set; } = 3;

        /// <summary>
        /// Every parameter is optional, so a call with no arguments yields 3 paths, culture de-DE,
        /// meters 2 through 9 and temperature meters 1 and 10.
        /// </summary>
        public PreAdjustmentSettingsContainer(
          int numberOfPaths = 3,
          int[] meters= null,
          string cultureStr = "de-DE",
          //temp settings
          int[] tempMeters = null,
          //generic settings
          Mapper.Cordonel.MeterSize meterSize = MeterSize.DN20_QN2_5,
          //temp settings
          double upperTempLimit = 35.0,
          double lowerTempLimit = 15.0,
          double tempDeviationLimit = 1.0,
          //ampTest settings
          int ampTestTofRecordingTime = 2,
          double ampTestTriggerValue = 0.5,
          bool ampTestGenerateLogfiles = true,
          bool ampTestGenerateMeanValuesFile = true,
          int ampTestFirstHitLevelPropMin = 12,
          int ampTestFirstHitLevelPropMax = 32,
          int ampTestAmpTestDistance = 7,
          int ampTestPercentageStart = 5,
          int ampTestPercentageStop = 35,
          int ampTestActivityCheckInverval = 6,
          //offsetTest Settings
          bool offsetTestGenerateLogfiles = true,
          int offsetTestUpperVoltageLimitMV = 650,
          int offsetTestLowerVoltageLimitMV = 200,
          int offsetTestOffsetLimitPS = 300,
          int offsetTestSettlingTime = 60,
          int offsetTestZeroflowOffsetTestNumberOfLines = 9000,
          int offsetTestActivityCheckInverval = 2,
          int offsetTestBadDataLimit = 3,
          int samplerate = 16)
        {
            NumberOfPaths = numberOfPaths;
            CultureStr = cultureStr;
            MeterSize = meterSize;

            // A null array falls back to the default slots. A given array is copied with ToList,
            // so later edits to the caller's array do not reach this list, and an empty array
            // gives an empty list rather than the defaults.
            if (meters != null)
            {
                Meters = meters.ToList();
            }
            else
            {
                Meters = new List<int> { 2, 3, 4, 5, 6, 7, 8, 9 };
            }

            if (tempMeters != null)
            {
                TempMeters = tempMeters.ToList();
            }
            else
            {
                TempMeters = new List<int> { 1, 10 };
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
            OffsetTestNumberOfLines = offsetTestZeroflowOffsetTestNumberOfLines;
            OffsetTestActivityCheckInverval = offsetTestActivityCheckInverval;
            OffsetTestBadDataLimit = offsetTestBadDataLimit;
            Samplerate = samplerate;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Only public instance properties whose getter takes no parameters are listed, which
            // excludes indexers; the public fields never appear.
            var props = this.GetType().GetProperties().Where(p => !p.GetGetMethod().GetParameters().Any());
            foreach (var p in props)
            {
                // Pairs are appended with no separator, so each value runs straight into the next
                // property name. Each value uses its own ToString, so doubles format with the
                // current thread culture, not CultureStr.
                sb.Append(p.Name + "=" + p.GetValue(this, null).ToString());
            }
            String res = sb.ToString();
            return res;
        }
    }
}
