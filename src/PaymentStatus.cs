namespace JalroLor
{
    /// <summary>
    /// Payment state of the ticket in progress. A recovered ticket brings in what the device
    /// already shows as paid, and its items are already on the device.
    /// </summary>
    public class PaymentStatus
    {
        private decimal _lastPaidAmount;

        public decimal TicketAmount { get; }
        public decimal TotalAmountPaid { get; private set; }
        public decimal DiscountAmount { get; }
        public string PaymentType { get; }
        public bool IsDiscount => DiscountAmount > 0;
        public bool IsFirstPayment { get; set; }
        public bool IsLastPayment => TotalAmountPaid >= TicketAmount;

        /// <summary>
        /// totalAmount is the amount before discount; it is not kept.
        /// </summary>
        public PaymentStatus(decimal totalAmount, decimal ticketAmount, decimal paidAmount, decimal discountAmount, string paymentType, ST_TICKET ticket)
        {
            TicketAmount = ticketAmount;
            DiscountAmount = discountAmount;
            PaymentType = paymentType;
            TotalAmountPaid = paidAmount;
            if (ticket != null)
            {
                TotalAmountPaid += ticket.TotalReceiptPayment / 100m;
            }
            _lastPaidAmount = paidAmount;
            IsFirstPayment = ticket == null;
        }

        public void UpdatePaidAmount(decimal paidAmount)
        {
            TotalAmountPaid += paidAmount;
            _lastPaidAmount = paidAmount;
        }

        /// <summary>
        /// Takes back the last amount counted, once; a second call changes nothing.
        /// </summary>
        public void RollbackFailedPayment()
        {
            TotalAmountPaid -= _lastPaidAmount;
            _lastPaidAmount = 0m;
        }
    }
}
