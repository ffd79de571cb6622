/*
 * Pairs an order request with its CheckinAndCheckCreateOrderResult response.
 */
namespace DeliveryMobile
{
    public class OrderLoayality
    {
        public OrderRequest Request;
        public ApiDeliveryWorker.CheckinAndCheckCreateOrderResult Response;
    }
}
