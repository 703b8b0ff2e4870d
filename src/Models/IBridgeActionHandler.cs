/*
 * Bridge actions a handler must support: product purchase, user id receipt, review and
 * push-notification requests.
 */
namespace NorsaDex.Models
{
    public interface IBridgeActionHandler
    {
        void DoProductPurchase(DoProductPurchaseActionData data);
        void UserIdReceived(UserIdReceivedActionData data);
        void RequestReview();
        void RequestPushNotifications();
    }
}
