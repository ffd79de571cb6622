/*
 * Sends an order as a plain-text e-mail to the venue addresses in the server configuration.
 * SendOrderEmail chooses recipients and builds the subject, with GetBody building the body. It
 * then tries each configured sender mailbox in turn, returns true at the first successful send,
 * and logs each failure through ApiDeliveryWorker.SendError. It returns false when the
 * configuration, order, recipients or senders are missing, or when every mailbox fails.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    /// <summary>
    /// Отправка заказа письмом в заведение (резервный канал, если сервер не принял заказ)
    /// </summary>
    public class EmailHelper
    {
        /// <summary>
        /// Отправить заказ на адреса ConfigExternal.EmailService (+ копия на EmailServiceExternal)
        /// через первый работающий почтовый ящик из ConfigExternal.EmailOrderFromList
        /// </summary>
        public async Task<bool> SendOrderEmail(OrderRequest orderRequest, OrderInfo orderInfo)
        {
            var config = AppConfig.External;
            // With no server configuration or no order there is nothing to send.
            if (config == null || orderRequest?.Order == null)
                return false;

            // EmailService takes precedence; EmailServiceExternal becomes the main recipient only
            // when EmailService is empty.
            var to = config.EmailService;
            if (UtilShared.IsNull(to))
                to = config.EmailServiceExternal;
            if (UtilShared.IsNull(to))
                return false;

            var smtpList = config.EmailOrderFromList;
            if (smtpList == null || !smtpList.Any())
                return false;

            // Uses the order number when orderInfo has one, otherwise the order's ExternalId, with
            // the current local time in dd.MM.yyyy HH:mm form.
            var subject = string.Format("Заказ {0} от {1:dd.MM.yyyy HH:mm}", orderInfo?.Number ?? orderRequest.Order.ExternalId?.ToString(), DateTime.Now);
            var body = GetBody(orderRequest, orderInfo);

            // Entries without a host or sender address are skipped, and the rest are tried in list
            // order until one succeeds.
            foreach (var smtp in smtpList.Where(x => x != null && UtilShared.IsNotNull(x.Host) && UtilShared.IsNotNull(x.Email)))
            {
                try
                {
                    // A port of zero or less falls back to 25.
                    using (var message = new MailMessage())
                    using (var client = new SmtpClient(smtp.Host, smtp.Port > 0 ? smtp.Port : 25))
                    {
                        message.From = new MailAddress(smtp.Email);
                        // The recipient text may list several addresses split by commas or
                        // semicolons; empty pieces are dropped and each address is trimmed.
                        foreach (var address in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            message.To.Add(address.Trim());
                        // The blind copy is added only when EmailServiceExternal differs from the
                        // recipient text, which avoids sending it twice when it was already used
                        // as the main recipient.
                        if (UtilShared.IsNotNull(config.EmailServiceExternal) && config.EmailServiceExternal != to)
                            message.Bcc.Add(config.EmailServiceExternal);
                        message.Subject = subject;
                        message.Body = body;
                        message.BodyEncoding = Encoding.UTF8;
                        message.SubjectEncoding = Encoding.UTF8;

                        client.EnableSsl = smtp.Ssl;
                        client.Timeout = AppConstant.Email.RequestTimeout;
                        // Credentials are set only when a user name is configured.
                        if (UtilShared.IsNotNull(smtp.User))
                            client.Credentials = new NetworkCredential(smtp.User, smtp.Pass);

                        await client.SendMailAsync(message);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A failing mailbox is logged with its host and the loop moves on to the next
                    // one.
                    ApiDeliveryWorker.SendError("Ошибка при отправке заказа по e-mail", "EmailHelper.SendOrderEmail", smtp.Host, $"ex: {ex.Message}");
                }
            }

            return false;
        }

        private static string GetBody(OrderRequest orderRequest, OrderInfo orderInfo)
        {
            var order = orderRequest.Order;
            var text = new StringBuilder();
            text.AppendLine($"Заказ: {orderInfo?.Number ?? order.ExternalId?.ToString()}");
            text.AppendLine($"Дата: {order.Date}");
            text.AppendLine($"Тип: {(order.IsSelfService ? "самовывоз" : "доставка")}");
            if (UtilShared.IsNotNull(orderRequest.DeliveryRestaurantName))
                text.AppendLine($"Ресторан: {orderRequest.DeliveryRestaurantName}");
            text.AppendLine($"Клиент: {orderRequest.Customer?.Name}");
            // The order's own phone is preferred over the customer's.
            text.AppendLine($"Телефон: {order.Phone ?? orderRequest.Customer?.Phone}");
            if (!order.IsSelfService && order.Address != null)
                text.AppendLine($"Адрес: {order.Address.GetName()}");
            text.AppendLine();
            // A null item list adds no lines. Amounts use 0.###, so 2 prints as "2" and 1.5 as
            // "1.5".
            foreach (var item in order.Items ?? new System.Collections.Generic.List<OrderItem>())
                text.AppendLine($"{item.Name} x {item.Amount:0.###} = {UtilShared.ToCurrencyStr(item.Sum)}");
            text.AppendLine();
            text.AppendLine($"Сумма: {UtilShared.ToCurrencyStr(order.FullSum)}");
            // Discount and bonus lines are written only when non-zero.
            if (orderRequest.Discount != decimal.Zero)
                text.AppendLine($"Скидка: {UtilShared.ToCurrencyStr(orderRequest.Discount)}");
            if (orderRequest.Bonus != decimal.Zero)
                text.AppendLine($"Оплата бонусами: {UtilShared.ToCurrencyStr(orderRequest.Bonus)}");
            // A null payment list adds no payment lines.
            foreach (var payment in order.PaymentItems ?? new System.Collections.Generic.List<PaymentItem>())
                text.AppendLine($"Оплата: {payment.PaymentType?.Name} {UtilShared.ToCurrencyStr(payment.Sum)}");
            if (UtilShared.IsNotNull(order.Comment))
                text.AppendLine($"Комментарий: {order.Comment}");
            return text.ToString();
        }
    }
}
