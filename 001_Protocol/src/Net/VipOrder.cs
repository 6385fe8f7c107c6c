/*
 * VIP purchase messages: a request names the plan, and the replies report order status and, where
 * set, the new VIP expiry.
 */
using System;

namespace Protocol.Net
{
	public class CreateVipOrderRequest
	{
		public VipOrderType vipOrderType { get; set; }
	}

	public class CreateVipOrderResponse
	{
		public int orderId { get; set; }

		/// <summary>
		/// Starts empty rather than null.
		/// </summary>
		public string htmlBody { get; set; } = string.Empty;


		public OrderStatus orderStatus { get; set; }

		public DateTime? vipExpirationTime { get; set; }
	}

	public class CheckOrderStateResponse
	{
		public OrderStatus orderStatus { get; set; }

		public DateTime? vipExpirationTime { get; set; }
	}
}
