/*
 * Enumerations of languages, output kinds, temperature sensors, temperature and flow units, scale
 * kinds and LVZ modes; visoUnitRad's members carry explicit single-bit values, the rest count from
 * zero.
 */
namespace P26s2
{
    public enum LangType { D, E, F, I }

    public enum SelectedOutputType { DifferentialPressure, DerivedValue, Temperature, AbsolutePressure, ErrorOutput }

    public enum TempSensor { PT100, PT1000, mA0_20, mA4_20 }

    public enum unitTemp { Celsius, Kelvin, Fahrenheit }

    public enum visoUnitRad { VolumeStream = 0x1000, MassStream = 0x2000, SpeedStream = 0x4000 }

    public enum unitList { m3_s, m3_h, kg_s, kg_min, kg_h, m_s, mph, f_s, f_min, km_h }

    public enum scaleType { D, Rad, RadOut, Temperature, LVZ }
}

namespace Oxy
{
    public enum LVZ_ModeTypeDef { OFF, PULS, LEVEL, TOTAL }
}
