/*
 * A payment's name, amount and numeric type, with no rounding.
 */
namespace JalroLor
{
    public class PaymentInfoResponse
    {
        public string payment_name { get; set; }
        public decimal amount { get; set; }
        public ulong payment_type { get; set; }
    }
}
