/*
 * Builds the OrderRequest that sends the current basket as an order. It combines the caller's
 * choices, the stored settings, the basket in DatabaseHelper and an optional checkin result. The
 * request is built in order: address and terminal, then the customer, the order lines with an
 * optional delivery line, the comment, discounts and bonus payments, and finally one payment item
 * for whatever amount remains. It also writes to AppSettings: the chosen address and, when the
 * bonus system is inactive, the owner's phone and name.
 */
namespace DeliveryMobile
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using static DeliveryMobile.ApiDeliveryWorker.Bonus;

    public static class CreateOrderHelper
    {
        /// <summary>
        /// Returns a new request on each call and can modify the passed address by filling in its
        /// name. Discounts and bonus payments are applied only when checkinResult is non-null, so a
        /// bonusPaymentList passed without a checkin result is ignored.
        /// </summary>
        public static OrderRequest PrepareOrderRequest(
            string phone,
            string name,
            bool isSelfService,
            bool isSelfInside,
            Address address,
            DeliveryTerminal terminal,
            int personsCount,
            string comment,
            bool isManualDeliveryDate,
            DateTime deliveryDate,
            string paymentTypeCode,
            string paymentTypeName,
            bool promocodeApplied,
            bool noCall,
            string contactlessDescription,
            string bookTable,
            DeliveryServiceProductInfo deliveryServiceProduct,
            CheckinResultResponse checkinResult,
            List<WalletCodeInfo> bonusPaymentList,
            OrderRequestCustomData.HowTimesPeriodTypeEnum howTimesPeriodType,
            Guid? deliveryIntervalId,
            int orderCount,
            string customCheckFirst,
            string customCheckSecond,
            int orderDuration)
        {
            var orderRequest = new OrderRequest
            {
                VerClient = AppSettings.VersionCode
            };

            // Stays null when no terminal is passed, and the request's terminal fields are then
            // left unset.
            Guid? deliveryTerminalId = null;

            if (!isSelfService)
            {
                if (address != null)
                {
                    // The name is filled in before it is saved to AppSettings.AddressName and
                    // before the address is attached to the order, so both get the filled-in name.
                    if (UtilShared.IsNull(address.Name))
                    {
                        address.InitName(true);
                    }

                    if (address.LocalId != null)
                    {
                        // Saves the chosen delivery address in settings. This happens only for
                        // delivery orders whose address has a LocalId.
                        AppSettings.AddressId = new Guid(address.LocalId.ToString());
                        AppSettings.AddressName = address.Name;
                    }
                }
            }

            if (terminal != null)
            {
                deliveryTerminalId = terminal.Id;
            }

            //Заполняем Customer
            if (!AppSettings.BonusSystem.IsActive)
            {
                // Only when the bonus system is inactive do the typed phone and name become the
                // stored owner. With it active, the stored values are kept and these arguments go
                // unused, because the Customer below is read from AppSettings.
                AppSettings.OwnerPhone = phone;
                AppSettings.OwnerName = name;
            }

            orderRequest.Customer = new Customer
            {
                Phone = AppSettings.OwnerPhoneFull,
                Name = AppSettings.OwnerName,
                Email = AppSettings.BonusSystem.Email,
            };

            if (AppSettings.BonusSystem.Birthday.HasValue)
            {
                // The birthday is sent as year-month-day text, for example 1990-05-07.
                orderRequest.Customer.BirthdayStr = $"{AppSettings.BonusSystem.Birthday:yyyy-MM-dd}";
            }

            if (AppSettings.BonusSystem.IsActive)
            {
                if (AppSettings.BonusSystem.Birthday.HasValue)
                {
                    orderRequest.Customer.BirthdayStr = $"{AppSettings.BonusSystem.Birthday:yyyy-MM-dd}";
                }

                orderRequest.Customer.Email = AppSettings.BonusSystem.Email;

                // The bonus customer id is attached only when the bonus system is active.
                // Otherwise Customer.Id keeps its default.
                orderRequest.Customer.Id = AppSettings.BonusSystem.CustomerId;
            }

            //Создание строки заказа
            var basketItems = DatabaseHelper.GetBasketList();
            // The total adds each basket row's own Sum, not the oItem.Sum worked out from the
            // terminal price below. Where those two prices differ, the total and the line sums do
            // not agree.
            var fullSum = 0m;

            var orderItems = new List<OrderItem>();
            foreach (var bItem in basketItems)
            {
                var oItem = new OrderItem
                {
                    Id = bItem.Product.Id,
                    OrderItemId = bItem.Id,
                    Code = bItem.Product.Code ?? string.Empty,
                    Category = bItem.Product.Category ?? string.Empty,
                    Name = bItem.Product.Name,
                    Amount = bItem.Count * bItem.Product.WeightScale,
                    Modifiers = bItem.ModifierList,
                };
                // The line sum uses the price for the current terminal. For example, a price of
                // 200 with an Amount of 1.5 gives a Sum of 300.
                oItem.Sum = bItem.Product.GetPriceByTerminal() * oItem.Amount;

                // Tax and package codes are copied only when the product has them, so otherwise
                // they keep their OrderItem defaults.
                if (bItem.Product?.VatCode != null)
                {
                    oItem.VatCode = bItem.Product.VatCode;
                }

                if (!string.IsNullOrEmpty(bItem.Product?.KodIkpu))
                {
                    oItem.KodIkpu = bItem.Product.KodIkpu;
                }

                if (!string.IsNullOrEmpty(bItem.Product?.PackageCode))
                {
                    oItem.PackageCode = bItem.Product.PackageCode;
                }

                orderItems.Add(oItem);
                fullSum += bItem.Sum;
            }

            // orderItems is never null at this point, so the check only rejects an empty basket.
            // An empty basket stops the whole request with an exception.
            if (orderItems == null || orderItems.Count == 0)
            {
                throw new Exception("Exception. Отсутствуют блюда для отправки заказа");
            }

            //создание объекта заказа
            var order = new Order
            {
                FullSum = fullSum,
                Phone = AppSettings.OwnerPhoneFull,
                DateCreate = DateTime.Now,
                Items = orderItems,
                IsSelfService = isSelfService,
                OrderType = OrderType.DeliveryOrder,
                PersonsCount = personsCount,
                Comment = comment,
            };

            //Добавление доставки в состав позиций заказа
            if (deliveryServiceProduct != null && deliveryServiceProduct.ProductSum > 0)
            {
                // A delivery charge becomes a line only when it is above zero. For example, a
                // basket of 1000 with a delivery charge of 150 gives a FullSum of 1150.
                fullSum += deliveryServiceProduct.ProductSum;
                order.FullSum = fullSum;

                // The delivery line uses the product id as its OrderItemId, so checkin discounts
                // keyed by that id can match it in the loop below.
                var deliveryOrderItem = new OrderItem
                {
                    Id = deliveryServiceProduct.ProductId,
                    Code = deliveryServiceProduct.ProductCode,
                    Category = deliveryServiceProduct.ProductCategory,
                    Sum = deliveryServiceProduct.ProductSum,
                    Name = deliveryServiceProduct.ProductName,
                    Amount = 1,
                    IsDeliveryService = true,
                    OrderItemId = deliveryServiceProduct.ProductId
                };

                // The tax and package codes come from the local product table. If the product is
                // not found there, they are left unset.
                var dbProduct = DatabaseHelper.GetProduct(deliveryServiceProduct.ProductId);
                if (dbProduct != null)
                {
                    deliveryOrderItem.KodIkpu = dbProduct.KodIkpu;
                    deliveryOrderItem.PackageCode = dbProduct.PackageCode;
                }

                order.Items.Add(deliveryOrderItem);
            }

            // The date is formatted as year-month-day, then 24-hour time with seconds, then the
            // UTC offset, such as +03:00.
            order.Date = $"{deliveryDate:yyyy-MM-dd HH:mm:ss zzz}";
            // Keeps the customer's own comment before any warning is appended to Comment.
            order.CommentOriginal = order.Comment;

            //Добавление информации о ревизии номенклатуры в комментарий
            if (AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.Nomenclature))
            {
                var nomenclatureRevisionMessage = AppConfig.External.NomenclatureRevisionWarning;

                //есть сообщение для вывода
                if (UtilShared.IsNotNull(nomenclatureRevisionMessage))
                {
                    // The warning is joined with ". " only when a comment already exists. For
                    // example, the comment "Ring twice" plus warning W gives "Ring twice. W", and
                    // an empty comment gives just W.
                    order.Comment += (UtilShared.IsNotNull(order.Comment) ? ". " : "") + nomenclatureRevisionMessage;
                }
            }

            orderRequest.Order = order;

            orderRequest.IsManualDeliveryDate = isManualDeliveryDate;

            if (terminal != null)
            {
                orderRequest.DeliveryTerminalId = deliveryTerminalId;
                orderRequest.DeliveryRestaurantName = terminal.Name;
            }

            if (isSelfService)
            {
                // Self-service orders, and delivery orders without an address, get an Address with
                // an empty name, so order.Address is never null. Only a real delivery address is
                // also stored as AddressTemp.
                order.Address = new Address { Name = "" };
            }
            else if (address != null)
            {
                order.Address = address;
                order.AddressTemp = address;
            }
            else
            {
                order.Address = new Address { Name = "" };
            }

            if (promocodeApplied && AppConfig.External.PromoCodeAvailable)
            {
                // The stored promo code is sent only when the caller applied it and the
                // configuration enables promo codes.
                orderRequest.PromoCode = AppSettings.PromoCode;
            }

            // These are cleared first, so without a checkin result no discount or bonus list is
            // sent.
            orderRequest.BonusPaymentList = null;
            orderRequest.Discount = 0m;
            if (checkinResult != null)
            {
                var bonusDecimalPlaces = AppConfig.External.BonusDecimalPlaces;

                var discount = 0m;
                if (checkinResult.OrderItemList != null)
                {
                    // Each discount line applies to the first order item with the same
                    // OrderItemId. The break stops at that match, and lines that match no item are
                    // ignored. The rounded per-item value is what gets added, so Discount always
                    // equals the sum of the item discounts.
                    foreach (var oiDiscount in checkinResult.OrderItemList)
                    {
                        foreach (var oi in orderRequest.Order.Items)
                        {
                            if (oi.OrderItemId == oiDiscount.OrderItemId)
                            {
                                oi.Discount = UtilShared.RoundFloor(oiDiscount.Discount, bonusDecimalPlaces);
                                discount += oi.Discount;
                                break;
                            }
                        }
                    }
                }

                orderRequest.Discount = discount;
                if (bonusPaymentList?.Any() == true)
                {
                    // The entries are copied into a new list owned by the request. Bonus is the
                    // total of their Sum values.
                    orderRequest.BonusPaymentList = new List<WalletCodeInfo>();
                    foreach (var entry in bonusPaymentList)
                    {
                        orderRequest.BonusPaymentList.Add(entry);
                    }

                    orderRequest.Bonus = bonusPaymentList.Sum(b => b.Sum);
                }
            }

            // IsBonus is true only when a non-empty bonus list was copied above.
            orderRequest.IsBonus = orderRequest.BonusPaymentList != null;
            orderRequest.Order.FullSum = fullSum;

            var paymentItem = new PaymentItem();
            // The amount left to pay is the total minus the bonus and the discount. For example,
            // 1150 − 200 − 50 gives 900.
            var paySum = orderRequest.Order.FullSum - orderRequest.Bonus - orderRequest.Discount;
            order.PaymentItems = new List<PaymentItem>();
            // When bonus and discount cover the whole total, paySum is zero or less. PaymentItems
            // then stays an empty list.
            if (paySum > 0)
            {
                paymentItem.Sum = paySum;
                // The payment is marked as processed externally only when its code equals the
                // configured online payment code.
                paymentItem.IsProcessedExternally = paymentTypeCode == AppConfig.External.OnlinePayTypeCode;

                paymentItem.PaymentType = new PaymentType
                {
                    Code = paymentTypeCode,
                    Name = paymentTypeName
                };
                paymentItem.IsPreliminary = false;
                paymentItem.IsExternal = true;

                order.PaymentItems.Add(paymentItem);
            }

            // A new order starts with no online payment id and unconfirmed, whatever payment type
            // was chosen.
            orderRequest.OnlinePayOrderId = null;
            orderRequest.IsOnlinePayConfirmed = false;

            //идентификаторы терминалов с открытой сменой
            orderRequest.TerminalAvailableList = AppSettings.TerminalIdActiveList;

            //источник запроса
            orderRequest.RequestSource = Enum.GetName(typeof(RequestSourceEnum), RequestSourceEnum.OrderSend);

            // From here on, optional fields are set only when they carry a value. A false flag, a
            // zero count or duration, a null id, an Undefined period or an empty string keeps the
            // default of the new request.
            if (noCall)
            {
                orderRequest.NoCall = noCall;
            }

            if (isSelfInside)
            {
                orderRequest.IsSelfInside = isSelfInside;
            }

            // Undefined means no period was chosen, so the field is not sent.
            if (howTimesPeriodType != OrderRequestCustomData.HowTimesPeriodTypeEnum.Undefined)
            {
                orderRequest.HowTimesPeriodType = howTimesPeriodType;
            }

            if (deliveryIntervalId != null)
            {
                orderRequest.DeliveryIntervalId = deliveryIntervalId;
            }

            if (orderCount > 0)
            {
                orderRequest.OrderCount = orderCount;
            }

            if (UtilShared.IsNotNull(customCheckFirst))
            {
                orderRequest.CustomCheckFirst = customCheckFirst;
            }

            if (UtilShared.IsNotNull(customCheckSecond))
            {
                orderRequest.CustomCheckSecond = customCheckSecond;
            }

            if (orderDuration > 0)
            {
                orderRequest.OrderDuration = orderDuration;
            }

            if (UtilShared.IsNotNull(contactlessDescription))
            {
                orderRequest.ContactlessDesc = contactlessDescription;
            }

            if (UtilShared.IsNotNull(bookTable))
            {
                orderRequest.BookTable = bookTable;
            }

            return orderRequest;
        }
    }
}
