/*
 * Data shapes for bridge actions. Every action type inherits CommandType from BridgeActionData,
 * and each subclass adds the fields for one kind of action: a product purchase, a received user
 * id, a login result, account creation, or a web analytics event.
 */
using System.Collections.Generic;

namespace NorsaDex.Models
{
    public class BridgeActionData
    {
        public string CommandType { get; set; }
    }

    public class DoProductPurchaseActionData : BridgeActionData
    {
        public string ProductId { get; set; }
        public string Username { get; set; }
    }

    public class UserIdReceivedActionData : BridgeActionData
    {
        public string UserId { get; set; }
    }

    public class LoginActionData : BridgeActionData
    {
        public bool Success { get; set; }
        public string ErrorDescription { get; set; }
        public string EmailAddress { get; set; }
    }

    public class AccountCreatedActionData : BridgeActionData
    {
        public bool Success { get; set; }
        public string Data { get; set; }
    }

    public class WebAnalyticsActionData : BridgeActionData
    {
        public string EventName { get; set; }
        /// <summary>
        /// Event properties as string key/value pairs, sent alongside EventName.
        /// </summary>
        public IDictionary<string, string> Data { get; set; }
    }
}
