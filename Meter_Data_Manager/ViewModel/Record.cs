/*
 * Holds one meter reading as an observable view model and builds one from five text fields. The
 * CommunityToolkit source generator turns each [ObservableProperty] field into a public property
 * (Id, Wavelength and so on) that raises change notifications, and the constructor sets those
 * properties. Equality and hashing use only Id. Parse chooses the power unit string that ExcelSave
 * later converts back to nanowatts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace Meter_Data_Manager.ViewModel
{
    public partial class Record : ObservableObject, System.IEquatable<Record>
    {
        [ObservableProperty]
        private int id;

        [ObservableProperty]
        private int wavelength;

        [ObservableProperty]
        private double power;

        [ObservableProperty]
        private string powerUnit;

        [ObservableProperty]
        private double refPower;

        [ObservableProperty]
        private int frequency;

        public Record(int id, int wavelength, double power, string powerUnit, double refPower, int frequency)
        {
            Id = id;
            Wavelength = wavelength;
            Power = power;
            PowerUnit = powerUnit;
            RefPower = refPower;
            Frequency = frequency;
        }

        /// <summary>
        /// Two records with the same Id are equal even when every measured value differs, so sets
        /// and dictionaries keep one record per Id.
        /// </summary>
        public bool Equals(Record? other)
        {
            if (other == null)
            {
                return false;
            }

            return this.Id == other.Id;
        }

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as Record);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Expects at least five fields in this order: wavelength (with an optional nm suffix),
        /// power, reference power, unit code and frequency. Numbers are parsed with the invariant
        /// culture, so the decimal separator is a dot, and malformed or missing fields make Parse
        /// throw.
        /// </summary>
        public static Record Parse(int id, IEnumerable<string> source)
        {
            var data = source.ToList();
            int wav = int.Parse(data[0].Replace("nm", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
            int pUnit = int.Parse(data[3], System.Globalization.CultureInfo.InvariantCulture);
            double refpower = double.Parse(data[2], System.Globalization.CultureInfo.InvariantCulture);
            int freq = int.Parse(data[4], System.Globalization.CultureInfo.InvariantCulture);
            double power;
            string unit;
            double tmpPower = double.Parse(data[1], System.Globalization.CultureInfo.InvariantCulture);
            // Code 0 is a linear reading in mW, rescaled to give a readable number: 0.0005 becomes
            // 500 nW, 0.25 becomes 250 μW, and 3.2 stays 3.2 mW. Code 1 is dB, code 2 is dBm, and
            // any other code is treated as dBm.
            switch (pUnit)
            {
                case 0:
                    if (System.Math.Abs(tmpPower) < 0.001)
                    {
                        power = tmpPower * System.Math.Pow(10, 6);
                        unit = "nW";
                    }
                    else if (System.Math.Abs(tmpPower) >= 1)
                    {
                        power = tmpPower;
                        unit = "mW";
                    }
                    else
                    {
                        power = tmpPower * System.Math.Pow(10, 3);
                        unit = "μW";
                    }

                    break;
                case 1:
                    power = tmpPower;
                    unit = "dB";
                    break;
                case 2:
                    power = tmpPower;
                    unit = "dBm";
                    break;
                default:
                    power = tmpPower;
                    unit = "dBm";
                    break;
            }
            return new Record(id, wav, power, unit, refpower, freq);
        }
    }
}
