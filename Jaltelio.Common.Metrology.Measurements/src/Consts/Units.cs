/*
 * Maps each unit name to the abbreviation used when printing values, through a table that GetInfo
 * searches.
 */
using System.Linq;

namespace Jaltelio.Common.Metrology.Measurements.Consts
{
    public static class Units
    {
        public enum Name
        {
            UNITLESS = 0,
            NORMALIZED,
            PERCENT,
            VOLTAGE_V,
            CURRENT_A,
            ELECTRICAL_POWER_W,
            ELECTRICAL_LOAD_Ah,
            DISTANCE_m,
            FLOW_RATE_cm_per_h,
            TEMPERATURE_degC,
            TIME_s,
            PRESSURE_Pa,
            FREQUENCY_Hz
        };

        public readonly struct SiUnit {
            public readonly Name Name;
            public readonly string AbbreviationStr;

            public SiUnit(Name name, string abbreviationStr)
            {
                Name = name;
                this.AbbreviationStr = abbreviationStr;
            }
        }

        /// <summary>
        /// Each enum member has exactly one entry, and GetInfo matches by Name, so the order of the
        /// entries does not matter for lookup.
        /// </summary>
        public static readonly SiUnit[] SiUnitTbl =
        {
            new SiUnit(Name.UNITLESS, ""),
            new SiUnit(Name.NORMALIZED, "norm"),
            new SiUnit(Name.PERCENT, "%"),
            new SiUnit(Name.VOLTAGE_V, "V"),
            new SiUnit(Name.CURRENT_A, "A"),
            new SiUnit(Name.ELECTRICAL_POWER_W, "W"),
            new SiUnit(Name.ELECTRICAL_LOAD_Ah, "Ah"),
            new SiUnit(Name.DISTANCE_m, "m"),
            new SiUnit(Name.FLOW_RATE_cm_per_h, "m³/h"),
            new SiUnit(Name.TEMPERATURE_degC, "°C"),
            new SiUnit(Name.TIME_s, "s"),
            new SiUnit(Name.PRESSURE_Pa, "Pa"),
            new SiUnit(Name.FREQUENCY_Hz, "Hz")
        };

        /// <summary>
        /// Does a linear search; a Name with no entry, such as a value cast from an out-of-range
        /// integer, returns null rather than throwing.
        /// </summary>
        public static string GetInfo(Name name)
        {
            return Units.SiUnitTbl
                .Where(sit => sit.Name == name)
                .Select(sit => sit.AbbreviationStr)
                .FirstOrDefault();
        }
    }
}
