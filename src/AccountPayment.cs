/*
 * Plain data holders that bundle one payment with the paying customer and an account document and
 * its type; there is no logic, only settable properties.
 */
namespace JalroLor
{
    public class AccountPayment
    {
        public bool is_account_process { get; set; }
        public Payment payment { get; set; }
        public Customer customer { get; set; }
        public AccountInfo account_info { get; set; }
    }

    public class Customer
    {
        public string customer_name { get; set; }
        public string customer_tax_id { get; set; }
    }

    public class AccountInfo
    {
        public string document_no { get; set; }
        public AccountPaymentType type { get; set; }
    }
}
