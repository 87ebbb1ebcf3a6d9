using System.Collections.Generic;

namespace JalroLor
{
    /// <summary>
    /// The request payload, flat or inside a CommandRequest. Property names are the JSON keys.
    /// </summary>
    public class Root : AccountPayment
    {
        public CommandType type { get; set; }
        public string ticket_uid { get; set; }
        public string ticket_no { get; set; }
        public bool is_invoice { get; set; }
        public List<Order> orders { get; set; }
        public Discount discount { get; set; }
        public List<Calculation> calculation { get; set; }
    }

    /// <summary>
    /// total_amount is the ticket total after discount; every line carries the same value.
    /// </summary>
    public class Order
    {
        public string item_name { get; set; }
        public decimal item_price { get; set; }
        public decimal item_quantity { get; set; }
        public string item_tax { get; set; }
        public decimal total_amount { get; set; }
    }
}
