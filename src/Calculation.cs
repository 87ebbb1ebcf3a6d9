/*
 * Holds a named amount that is rounded to two decimals whenever it is set.
 */
using System;

namespace JalroLor
{
    public class Calculation
    {
        private decimal _calculation_amount;

        public string calculation_name { get; set; }

        public decimal calculation_amount
        {
            get => _calculation_amount;
            // Midpoints round away from zero, so 1.005 becomes 1.01.
            set => _calculation_amount = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
