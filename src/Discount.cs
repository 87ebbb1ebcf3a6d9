/*
 * Holds one discount amount, rounded to two decimals whenever it is set.
 */
using System;

namespace JalroLor
{
    public class Discount
    {
        private decimal _discount_amount;

        public decimal discount_amount
        {
            get => _discount_amount;
            // For example, 2.345 is stored as 2.35.
            set => _discount_amount = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
