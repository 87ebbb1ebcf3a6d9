/*
 * Builds the POS's request strings with Json.NET from anonymous objects whose property names
 * become the JSON field names. Ticket combines Item, Payment and Customer into one sale request,
 * Sale wraps Ticket with a fixed two-item order, and Command builds bare requests such as
 * CheckOpenTender.
 */
using Newtonsoft.Json;

namespace JalroLor.Tests
{
    /// <summary>
    /// Builds the POS's JSON requests.
    /// </summary>
    internal static class Requests
    {
        /// <summary>
        /// Built once for all tests.
        /// </summary>
        public static readonly string CheckOpenTender = Command("CheckOpenTender");

        /// <summary>
        /// Quantity is always 1, and total_amount carries the ticket total, not the line total; in
        /// Sale("x", 25, 25) both items carry 25.
        /// </summary>
        public static object Item(string name, decimal price, decimal total, string tax = "1-KDV %10")
        {
            return new { item_name = name, item_price = price, item_quantity = 1, item_tax = tax, total_amount = total };
        }

        public static object Payment(decimal amount, int type = 1, string desc = "Nakit")
        {
            return new { payment_type = type, payment_amount = amount, payment_desc = desc };
        }

        public static object Customer(string taxId = "")
        {
            return new { customer_name = "Test Musteri", customer_tax_id = taxId };
        }

        /// <summary>
        /// A two-item sale (the second item costs 5) paying the given amount.
        /// </summary>
        public static string Sale(string uid, decimal total, decimal pay, int paymentType = 1)
        {
            // The first item costs total minus 5, so the two items add up to the total; for
            // example, 30 gives 25 and 5.
            return Ticket(uid, pay, new[] { Item("Cay", total - 5, total), Item("Su", 5, total) }, paymentType);
        }

        public static string Ticket(string uid, decimal pay, object[] orders, int paymentType = 1, string desc = "Nakit", object calculation = null)
        {
            // A null calculation is still written, as a null field.
            return JsonConvert.SerializeObject(new
            {
                type = "Sale",
                ticket_uid = uid,
                ticket_no = uid,
                orders,
                calculation,
                payment = Payment(pay, paymentType, desc),
                customer = Customer()
            });
        }

        public static string Command(string type)
        {
            // A request with only a type field.
            return JsonConvert.SerializeObject(new { type });
        }
    }
}
