/*
 * Describes one payment by amount, type and description; both numeric values are rounded to two
 * decimals when set.
 */
using System;

namespace JalroLor
{
    public class Payment
    {
        private decimal _payment_amount;
        decimal _payment_type;

        public decimal payment_amount
        {
            get => _payment_amount;
            set => _payment_amount = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        public decimal payment_type
        {
            get => _payment_type;
            // The type is a decimal and gets the same rounding, so 3.125 is stored as 3.13.
            set => _payment_type = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        public string payment_desc { get; set; }
    }
}
