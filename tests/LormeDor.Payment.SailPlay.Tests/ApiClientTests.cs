/*
 * Tests the client's calls to the loyalty service directly, without the payment dialogue. Each
 * test builds its own carts, members or orders through the shared TillTest fixtures, calls one
 * group of ApiClient methods and checks both the return values and the state the service recorded.
 * Purchases are keyed by order id, so reusing an order id exercises the repeat and confirm paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LormeDor.Payment.SailPlay.iiko.Data;
using LormeDor.Payment.SailPlay.SailPlay.API;
using Resto.Front.Api.V6.Exceptions;
using Xunit;

namespace LormeDor.Payment.SailPlay.Tests
{
    /// <summary>
    /// The service calls of the payment dialogue, whose WPF popups cannot open here.
    /// </summary>
    public class ApiClientTests : TillTest
    {
        /// <summary>
        /// Each line has quantity 1 and fresh ids, so every number given becomes one line's total;
        /// Cart(300, 700) is a 1000 cart of two lines.
        /// </summary>
        private static List<IikoProduct> Cart(params decimal[] sums) =>
            sums.Select(sum => new IikoProduct { Id = Guid.NewGuid(), ProductId = Guid.NewGuid(), Amount = 1, ResultSum = sum }).ToList();

        [Fact]
        public void GuestsAreFoundOnTheWebsiteOrAtSailPlayAndRegisteredThroughTheWebsite()
        {
            // Both the +7 and the leading 8 forms of a phone number are expected to find a guest.
            Assert.True(ApiClient.TryGetUserSafe("+79161234567"));
            Assert.True(ApiClient.TryGetUserSafe("89031112233"));

            var phone = NewPhone();
            // A fresh phone is unknown until PJaddUser registers it; the new user is expected to
            // get a nonzero id and start with no confirmed points.
            Assert.False(ApiClient.TryGetUserSafe(phone));
            ApiClient.PJaddUser(phone);
            Assert.True(ApiClient.PJ_userExists(phone));
            var user = ApiClient.GetUserByPhone(phone);
            Assert.NotEqual(0, user.Id);
            Assert.Equal(0, user.Points.Confirmed);

            // The same guest is also found by the number without its plus sign.
            var anna = ApiClient.GetUserByPhone("79161234567");
            Assert.Equal("Анна", anna.FirstName);
            Assert.Equal("Сергеевна", anna.MiddleName);
        }

        [Fact]
        public void TheSmsCodeIsTheOneTheServiceSentAndUnknownPhonesAreRefused()
        {
            var code = ApiClient.VerifyUserPhone("79161234567");
            // The returned code must be the tail of the last SMS the service sent.
            Assert.EndsWith(code.ToString(), Service.SentSms.Last());

            Assert.Throws<PaymentActionFailedException>(() => ApiClient.VerifyUserPhone(NewPhone()));
        }

        [Fact]
        public void PointsAreCappedByTheServiceAndSpreadOverTheCart()
        {
            var member = NewMember(1000);
            // A member with 1000 points may spend at most 200 on this cart, so the cap comes from
            // the service and not from the balance.
            Assert.Equal(200, ApiClient.CalculateMaxBonuses(Cart(300, 101, 0), member.Id.ToString()));

            var cartId = ApiClient.CalculateAvailableBonuses(Cart(300, 700), 100, member.Id.ToString());
            var cart = Service.Carts[cartId];
            // 100 points spread over lines of 300 and 700 in proportion to their sums:
            // 100×300/1000 = 30 and 100×700/1000 = 70, leaving a total of 1000 − 100 = 900.
            Assert.Equal(new decimal[] { 30, 70 }, cart.Lines.Select(l => l.DiscountPoints));
            Assert.Equal(900, cart.TotalPrice);
        }

        [Fact]
        public void APurchaseIsRegisteredOnceReadBackAndConfirmed()
        {
            var member = NewMember(100);
            var orderId = Guid.NewGuid();
            var cartId = ApiClient.CalculateAvailableBonuses(Cart(400, 600), 100, member.Id.ToString());

            var purchase = ApiClient.PurchaseAdd(member.Id, cartId.ToString(), orderId);
            // Cart 400 + 600 = 1000 minus the 100 points spent gives Total 900; the 90 earned in
            // Delta stay unconfirmed until PurchaseConfirm.
            Assert.Equal(900, purchase["Total"]);
            Assert.Equal(90, purchase["Delta"]);
            Assert.Equal(100, purchase["Bonus"]);
            Assert.Equal(0, member.Confirmed);

            // Adding again under the same order id must return the same result and must not credit
            // points a second time.
            var again = ApiClient.PurchaseAdd(member.Id, cartId.ToString(), orderId);
            Assert.Equal(purchase, again);
            Assert.Equal(0, member.Confirmed);

            Assert.Equal(member.Id, ApiClient.PurchaseGet(orderId)["UID"]);
            Assert.Empty(ApiClient.PurchaseGet(Guid.NewGuid()));
            // No logged request may show pin_code or token in the clear; each value must start
            // with '*'. Response lines are exempt.
            Assert.DoesNotContain(Till.LogLines, line => !line.Contains("Response") && Regex.IsMatch(line, "\"(pin_code|token)\":\"[^*]"));

            Assert.True(ApiClient.PurchaseConfirm(orderId.ToString()));
            Assert.Equal(90, member.Confirmed);
            Assert.False(ApiClient.PurchaseConfirm(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void DeletingAnUnknownPurchaseIsAcceptedAndOtherErrorsAreRefused()
        {
            // Deleting a purchase the service does not know completes without throwing.
            ApiClient.DeletePurchase(Guid.NewGuid().ToString());

            var member = NewMember(0);
            var orderId = Guid.NewGuid();
            var cartId = ApiClient.CalculateAvailableBonuses(Cart(500), 0, member.Id.ToString());
            ApiClient.PurchaseAdd(member.Id, cartId.ToString(), orderId, true);
            // The member's points are zeroed after the purchase, and the deletion that follows
            // must fail and leave the purchase on the service.
            member.Confirmed = 0;

            Assert.Throws<PaymentActionFailedException>(() => ApiClient.DeletePurchase(orderId.ToString()));
            Assert.True(Service.Purchases.ContainsKey(orderId.ToString()));
        }

        [Fact]
        public void GiftsAreTillProductsWithinThePointsAndMoveThePoints()
        {
            var order = Till.OpenOrder((Pie, 1));
            // Only gifts priced within the points given are offered; 500 allows Mors, 50 allows
            // none.
            Assert.Equal(new[] { Mors }, ApiClient.Available_gifts(500, order));
            Assert.Empty(ApiClient.Available_gifts(50, order));

            var member = NewMember(100);
            var giftOrder = Guid.NewGuid();
            Assert.True(ApiClient.GetGift(member.Id.ToString(), GiftSku, giftOrder));
            // The gift took 90 of the 100 points. The second request, with 10 left, is refused.
            Assert.Equal(10, member.Confirmed);
            Assert.False(ApiClient.GetGift(member.Id.ToString(), GiftSku, Guid.NewGuid()));

            // Deleting the gift order returns its 90 points.
            ApiClient.DeleteGift(giftOrder);
            Assert.Equal(100, member.Confirmed);
        }
    }
}
